/*
 * Gathers the whole recorder configuration into one object; the camera and gyro lists are created
 * once and exposed only through getters, so callers change their contents rather than replacing
 * them.
 */
using System.Collections.Generic;
using ellaZa.Compression;

namespace cymeRo.Recorder
{
	public class RecorderSettings
	{
		private readonly List<CameraSettings> cameras = new List<CameraSettings>();

		private readonly List<GyroDeviceSettings> gyroDevices = new List<GyroDeviceSettings>();

		public RecorderSettings()
		{
			// Both streams start uncompressed with the default JPEG quality, so a quality value is
			// already set if JPEG is chosen later.
			PrimaryCompressionMethod = SecondaryCompressionMethod = CompressionMethod.None;
			PrimaryJpegQuality = SecondaryJpegQuality = CompressionOptions.DefaultJpeqQuality;
		}

		public List<CameraSettings> Cameras
		{
			get
			{
				return cameras;
			}
		}

		public List<GyroDeviceSettings> GyroDevices
		{
			get
			{
				return gyroDevices;
			}
		}
		public VideoModeSettings[] VideoMode { get; set; }

		public SoundSettings Sound { get; set; }

		public int BackgroundDuration { get; set; }

		public int BackgroundDelay { get; set; }

		public string OutputFolder { get; set; }

		public int RecordDelay { get; set; }

		public CompressionMethod PrimaryCompressionMethod { get; set; }

		public int PrimaryJpegQuality { get; set; }

		public CompressionMethod SecondaryCompressionMethod { get; set; }

		public int SecondaryJpegQuality { get; set; }

	}
}
