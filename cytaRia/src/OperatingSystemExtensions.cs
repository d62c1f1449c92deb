using System;

namespace cytaRia
{
    /// <summary>
    /// Windows version checks; false on any other platform.
    /// </summary>
    public static class OperatingSystemExtensions
    {
        public static bool IsWindows7OrHigher(this OperatingSystem os)
        {
            return IsWindowsOrHigher(os, new Version(6, 1));
        }

        public static bool IsWindows8OrHigher(this OperatingSystem os)
        {
            return IsWindowsOrHigher(os, new Version(6, 2));
        }

        /// <summary>
        /// True on Windows 8.1 (version 6.3) only.
        /// </summary>
        public static bool IsWindows8_1(this OperatingSystem os)
        {
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 6 && os.Version.Minor == 3;
        }

        public static bool IsWindows10OrHigher(this OperatingSystem os)
        {
            return IsWindowsOrHigher(os, new Version(10, 0));
        }

        static bool IsWindowsOrHigher(OperatingSystem os, Version version)
        {
            return os.Platform == PlatformID.Win32NT && os.Version >= version;
        }
    }
}
