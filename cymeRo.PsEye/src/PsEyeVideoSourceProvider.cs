using System;
using System.Collections.Generic;
using System.IO;
using cytaRia;
using cymeRo.Base.VideoSource;
using cymeRo.PsEye.Properties;

namespace cymeRo.PsEye
{
  /// <summary>
  /// PS Eye device provider.
  /// </summary>
  public sealed class PsEyeVideoSourceProvider : VideoSourceProviderBase
  {
    /// <summary>
    /// Determines by video source whether it's a part of PSEye provider or part of any other one.
    /// </summary>
    /// <param name="source">A video source to detect.</param>
    /// <returns>True in case of PSEye video source. Otherwise - false.</returns>
    public static bool IsPsEye(IVideoSource source)
    {
      return source is PsEyeDevice;
    }

    /// <summary>Gets the list of supported video devices.</summary>
    public override IReadOnlyList<VideoDeviceModelInfo> SupportedDevices { get; } =
        new[] { PsEyeDevice.DeviceModel };

    /// <summary>Gets the installation items to make PSEye to be working. These items should be made before the usage of this interface.</summary>
    public override IReadOnlyList<string> InstallationItems { get; } =
        new[] { Resources.InstallationItem };

    /// <summary>
    /// Private so that Instance is the only provider.
    /// </summary>
    private PsEyeVideoSourceProvider()
    {
    }

    /// <summary>
    /// Check whethre PSEye is available in the system.
    /// </summary>
    /// <param name="message">Description in case the package is available. Otherwise - the description in what is wrong with that.</param>
    /// <returns>The detiached status of the package.</returns>
    protected override ProviderAvailability CheckAvailabilityImpl(out string message)
    {
			try
			{
				// A 64-bit OS uses the x86 Program Files folder, so the driver installs are looked
				// for under Program Files (x86) there.
				bool is64bit = Environment.Is64BitOperatingSystem;
				string systemFolder = Environment.GetFolderPath(is64bit ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);

				// Either driver counts as installed. The %X% placeholder is swapped for x64 or x86
				// to match the OS bitness.
				string[] pathsToCheck = new[]
				{
					@"jaldeRo\PS Eye Driver\PlayStation3_Eye_zalleLix-%X%.inf",
					@"Code Laboratories\CL-Eye Driver\Driver\CLEyeDevices.dll"
				};

				bool isInstalled = false;
				foreach (string path in pathsToCheck)
				{
					if (File.Exists(Path.Combine(systemFolder, path.Replace("%X%", is64bit ? "x64" : "x86"))))
					{
						isInstalled = true;
						break;
					}
				}

				if (isInstalled)
				{
					message = string.Empty;
					return ProviderAvailability.Installed;
				}
				else
				{
					// Returned without substituting the download-link placeholder in the text.
					message = Resources.HowToSupport;
					return ProviderAvailability.NotInstalled;
				}
			}
			catch(Exception exc)
			{
				// Any failure during the check, such as a file-system error, gives Error rather
				// than NotInstalled, with the exception text as the message.
				trace.Warning( exc, "Can't check availability" );
				message = exc.Message;
				return ProviderAvailability.Error;
			}
		}

    /// <summary>
    /// Creates PS Eye enumerator based on the current provider.
    /// </summary>
    /// <param name="webCamEnumerator">The WebCam video source enumerator</param>
    /// <returns>Created enumerator.</returns>
    protected override IVideoSourceEnumerator CreateEnumerator(IWebCamVideoSourceEnumerator webCamEnumerator)
    {
      return new PsEyeVideoSourceEnumerator();
    }

    /// <summary>Gets the name of the provider.</summary>
    public override string Name
    {
      get { return Resources.ProviderName; }
    }

    /// <summary>Gets the download URL of distributive enabling PlayStation Eye devices usage.</summary>
    public override string DownloadLink
    {
			get { 
			  // The link is chosen by OS bitness, not by process bitness.
			  return Environment.Is64BitOperatingSystem
				  ? Resources.DownloadLink64bit
				  : Resources.DownloadLink32bit;
			}
    }

    /// <summary>PSEye provider instance.</summary>
    public readonly static IVideoSourceProvider Instance = new PsEyeVideoSourceProvider();

    private static readonly TraceWriter trace = new TraceWriter(typeof(PsEyeVideoSourceProvider));
  }
}
