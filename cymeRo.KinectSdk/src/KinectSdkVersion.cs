/*
 * Parses a version string of the form major.minor and tests whether another version satisfies it:
 * the same major number, and a minor number at least as high.
 */
using System;
using System.Globalization;

namespace cymeRo.KinectSdk
{
    internal sealed class KinectSdkVersion
    {
        private const char SeparatorChar = '.';

        public readonly bool Valid;
        public readonly int Major;
        public readonly int Minor;

        public KinectSdkVersion(string versionString)
        {
            if (versionString != null)
            {
                var components = versionString.Split(SeparatorChar);
                // Exactly two integer parts are required, so "1.8" is valid while "1.8.0" or "1"
                // leave Valid false.
                if (components.Length == 2 && Int32.TryParse(components[0], out Major) && Int32.TryParse(components[1], out Minor))
                    Valid = true;
            }
        }

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", Major, SeparatorChar, Minor); 
        }

        public bool IsCompatibleWith(KinectSdkVersion otherVersion)
        {
            // Example: a required 1.6 accepts 1.8 but rejects 1.5 and 2.0, and an invalid version
            // on either side always fails.
            return Valid && otherVersion != null && otherVersion.Valid && Major == otherVersion.Major && otherVersion.Minor >= Minor;
        }
    }
}
