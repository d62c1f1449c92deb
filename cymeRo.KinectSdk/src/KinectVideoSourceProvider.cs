/*
 * Exposes Kinect sensors as video sources through the single Instance, and reports whether a
 * suitable Kinect SDK is installed. The availability check reads the installed SDK versions from
 * the registry, keeps those whose major version equals the required one, and tests the highest
 * minor against the minimum taken from resources. When that test fails, the outcome depends on the
 * operating system and on whether any version with that major was found. Enumeration itself is
 * delegated to a new KinectVideoSourceEnumerator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cytaRia;
using cymeRo.Base.VideoSource;
using cymeRo.KinectSdk.Properties;
using Microsoft.Win32;

namespace cymeRo.KinectSdk
{
  public class KinectVideoSourceProvider : VideoSourceProviderBase
  {
    private static readonly TraceWriter trace = new TraceWriter(typeof(KinectVideoSourceProvider));

    public static readonly IVideoSourceProvider Instance = new KinectVideoSourceProvider();

    public override IReadOnlyList<VideoDeviceModelInfo> SupportedDevices { get; } = new[] {DeviceModels.KinectForWindows, DeviceModels.KinectForXbox};
    public override IReadOnlyList<string> InstallationItems { get; } = new[] {string.Format(Resources.InstallationItem, Resources.SuggestedSdkVersion)};

    private KinectVideoSourceProvider() { }

    protected override ProviderAvailability CheckAvailabilityImpl(out string message)
    {
      var requiredVersion = new KinectSdkVersion(Resources.MinRequiredSdkVersion);

      // For example, if 1.6, 1.8 and 2.0 are installed and 1.x is required, 1.8 is chosen; null is
      // passed on when no installed version shares the major.
      var actualVersion = GetInstalledVersions()
                          .Where(iv => iv.Major == requiredVersion.Major)
                          .OrderByDescending(iv => iv.Minor)
                          .FirstOrDefault();

      if (requiredVersion.IsCompatibleWith(actualVersion))
      {
        message = string.Empty;
        return ProviderAvailability.Installed;
      }

      if (Environment.OSVersion.IsWindows7OrHigher())
      {
        // A version with another major only, such as 2.0 when 1.x is required, leaves
        // actualVersion null and therefore reports NotInstalled.
        if (actualVersion != null)
        {
          message = string.Format(Resources.WrongVersion, Resources.MinRequiredSdkVersion);
          return ProviderAvailability.WrongVersion;
        }
        else
        {
          message = Resources.HowToSupport;
          return ProviderAvailability.NotInstalled;
        }
      }
      else
      {
        message = Resources.NotSupportedForThisOsVersion;
        return ProviderAvailability.NotSupportedForThisOsVersion;
      }
    }

    private static KinectSdkVersion[] GetInstalledVersions()
    {
      var res = new List<KinectSdkVersion>();

      try
      {
        // A 32-bit process on 64-bit Windows opens the 64-bit view so the registry redirection
        // does not hide the SDK key.
        var lm = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ?
          RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64) :
          Registry.LocalMachine;

        var nuiKey = lm.OpenSubKey(@"SOFTWARE\Microsoft\KinectSDK");

        if (nuiKey != null)
          foreach (var subKeyName in nuiKey.GetSubKeyNames())
            if (subKeyName.StartsWith("v", StringComparison.InvariantCulture))
            {
              var subKey = nuiKey.OpenSubKey(subKeyName);
              var value = subKey?.GetValue("installed", 0);

              // Only an integer value of exactly 1 counts; a missing value yields the default 0
              // and is skipped.
              if (value != null && value is int && (int) value == 1)
              {
                // The name is lowercased and all leading v characters are removed, so a subkey
                // named v1.8 is parsed as 1.8.
                var version = new KinectSdkVersion(subKeyName.ToLowerInvariant().TrimStart('v'));

                if (version.Valid)
                  res.Add(version);
              }
            }
      }
      catch (Exception e)
      {
        // Versions collected before the failure are still returned.
        trace.Warning(e, "Can't read installed value from registry");
      }

      return res.ToArray();
    }

    /// <summary>
    /// The webcam enumerator is ignored; each call builds a separate enumerator with its own
    /// dispatcher thread and event subscription.
    /// </summary>
    protected override IVideoSourceEnumerator CreateEnumerator(IWebCamVideoSourceEnumerator webCamEnumerator) => new KinectVideoSourceEnumerator();

    public override string Name => Resources.ProviderName;
    public override string DownloadLink => Resources.DownloadLink;
  }
}
