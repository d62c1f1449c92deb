/*
 * Decides whether the Kinect v2 provider can run, and builds its source enumerator.
 * CheckAvailabilityImpl first reads the installed v2 SDK versions from the 64-bit HKLM registry
 * view. It then compares them with the required version, and otherwise falls back on the OS
 * version and bitness to pick the availability status and message. The single instance exposes the
 * supported device model, installation hints and a download link. CreateEnumerator returns a fresh
 * KinectVideoSourceEnumerator each time and ignores the webcam enumerator it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cytaRia;
using cymeRo.Base.VideoSource;
using cymeRo.Kinect2;
using cymeRo.Kinect2.Properties;
using Microsoft.Win32;

namespace cymeRo.KinectSdkLegacy
{
    /// <summary>
    /// The Kinect v2 provider, which the program loads by this assembly and type name.
    /// </summary>
    public class KinectSdkLegacyProvider : VideoSourceProviderBase
    {
        private static readonly TraceWriter trace = new TraceWriter(typeof(KinectSdkLegacyProvider));

        /// <summary>
        /// Sole instance, because the constructor is private.
        /// </summary>
        public static readonly IVideoSourceProvider Instance = new KinectSdkLegacyProvider();

        public override IReadOnlyList<VideoDeviceModelInfo> SupportedDevices { get; } =
            new[] { KinectVideoSource.DeviceModel };

        public override IReadOnlyList<string> InstallationItems { get; } =
                        new[] { string.Format(Resources.InstallationItem, Resources.SuggestedSdkVersion) };

        // Prevents a default instance of the KinectSdkLegacyProvider class from being created.
        // Use Instance field instead.
        private KinectSdkLegacyProvider()
        {
        }

        /// <summary>
        /// The exact required SDK version makes the provider available whatever the OS. Otherwise a
        /// 64-bit Windows 8 or later system gets WrongVersion when other v2 versions are installed,
        /// or NotInstalled when none are. Any other system gets NotSupportedForThisOsVersion.
        /// </summary>
        protected override ProviderAvailability CheckAvailabilityImpl(out string message)
        {
            string requiredVersion = Resources.RequiredSdkVersion;
            string[] installedVersions = GetInstalledVersions();
            // Versions are compared without regard to case. For example, an installed "2.0"
            // matches a required "2.0" in any casing, and then the OS checks are skipped entirely.
            if (installedVersions.Where(iv => string.Equals(iv, requiredVersion, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault() != null)
            {
                message = string.Empty;
                return ProviderAvailability.Installed;
            }
            else
            {
                // Reached only when the required version is missing. Both conditions must hold
                // before the provider reports WrongVersion or NotInstalled rather than an
                // unsupported OS.
                if (Environment.OSVersion.IsWindows8OrHigher() && Environment.Is64BitOperatingSystem)
                {
                    // Any other v2 version found counts as a wrong version, not a missing SDK.
                    if (installedVersions.Any())
                    {
                        message = string.Format(Resources.WrongVersion, Resources.RequiredSdkVersion);
                        return ProviderAvailability.WrongVersion;
                    }

                    message = Resources.HowToSupport;
                    return ProviderAvailability.NotInstalled;
                }

                message = Resources.NotSupportedForThisOsVersion;
                return ProviderAvailability.NotSupportedForThisOsVersion;
            }
        }

        private static string[] GetInstalledVersions()
        {
            var versions = new List<string>();
            try
            {
                // A 32-bit process on 64-bit Windows would otherwise see the redirected 32-bit
                // registry view. Opening the 64-bit view explicitly reads the same keys a 64-bit
                // process sees.
                RegistryKey rk = (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ?
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64) :
                        Registry.LocalMachine
                    ).OpenSubKey(@"SOFTWARE\Microsoft\KinectSDK");
                // A missing KinectSDK key yields an empty list, which leads to NotInstalled or an
                // unsupported-OS result.
                if (rk != null)
                    foreach (string subKeyName in rk.GetSubKeyNames())
                    {
                        if (subKeyName.StartsWith("v2", StringComparison.InvariantCulture))
                        {
                            RegistryKey si = rk.OpenSubKey(subKeyName);
                            // A missing "installed" value defaults to 0, so a subkey without it is
                            // not counted.
                            object instVal = si != null ? si.GetValue("installed", 0) : null;
                            // Only a DWORD equal to 1 counts. Other value types or numbers are
                            // skipped, and the leading "v" is dropped, so "v2.0" becomes "2.0".
                            if (instVal != null && instVal is int && ((int)instVal) == 1)
                                versions.Add(subKeyName.Substring(1));
                        }
                    }
            }
            catch (Exception ex)
            {
                // Any registry failure is logged. The versions gathered before the failure are
                // still returned.
                trace.Warning(ex, "Can't read installed value from registry");
            }
            return versions.ToArray();
        }

        protected override IVideoSourceEnumerator CreateEnumerator(IWebCamVideoSourceEnumerator webCamEnumerator)
        {
            return new KinectVideoSourceEnumerator();
        }

        public override string Name
        {
            get { return Resources.ProviderName; }
        }

        public override string DownloadLink
        {
            get { return Resources.DownloadLink; }
        }
    }
}
