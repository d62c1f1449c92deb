/*
 * Flattens a VideoMode into plain format and size fields, with a flag for whether a secondary
 * channel exists, and rebuilds a VideoMode from them. ToVideoMode and FromVideoMode convert the
 * same fields in opposite directions.
 */
using cymeRo.Base.VideoSource;

namespace cymeRo.Recorder
{
	public class VideoModeSettings
	{
		public int FramesPerSecond { get; set; }

		public bool HasSecondaryChannel { get; set; }

		#region Primary Channel settings

		public VideoFormat PrimaryFormat { get; set; }

		public int PrimaryWidth { get; set; }

		public int PrimaryHeight { get; set; }
		#endregion

		#region Secondary Channel settings

		public VideoFormat SecondaryFormat { get; set; }

		public int SecondaryWidth { get; set; }

		public int SecondaryHeight { get; set; }
		#endregion

		public VideoMode ToVideoMode()
		{
			// When HasSecondaryChannel is false, the secondary fields are ignored whatever they
			// hold, and null is passed as the secondary descriptor.
			return new VideoMode(FramesPerSecond,
			                     new ChannelDescriptor(PrimaryFormat,
			                                           new VideoResolution(PrimaryWidth, PrimaryHeight)),
			                     HasSecondaryChannel ?
			                     new ChannelDescriptor(SecondaryFormat,
			                                           new VideoResolution(SecondaryWidth, SecondaryHeight))
			                                         : null);
		}

		/// <summary>
		/// The mode must be non-null and have a primary channel descriptor, because both are read
		/// without checks.
		/// </summary>
		public static VideoModeSettings FromVideoMode(VideoMode mode)
		{
            var videoModeSettings = new VideoModeSettings
			{
				FramesPerSecond = mode.FramesPerSecond,
				HasSecondaryChannel = mode.SecondaryChannelDescriptor != null,
				PrimaryFormat = mode.PrimaryChannelDescriptor.Format,
				PrimaryWidth = mode.PrimaryChannelDescriptor.Resolution.Width,
				PrimaryHeight = mode.PrimaryChannelDescriptor.Resolution.Height
			};
			// Without a secondary channel, the secondary fields keep their default values; that is
			// harmless because ToVideoMode never reads them while the flag is false.
			if (videoModeSettings.HasSecondaryChannel)
			{
				videoModeSettings.SecondaryFormat = mode.SecondaryChannelDescriptor.Format;
				videoModeSettings.SecondaryWidth = mode.SecondaryChannelDescriptor.Resolution.Width;
				videoModeSettings.SecondaryHeight = mode.SecondaryChannelDescriptor.Resolution.Height;
			}

			return videoModeSettings;
		}
	}
}
