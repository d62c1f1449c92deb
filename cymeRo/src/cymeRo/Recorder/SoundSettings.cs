/*
 * Stores the chosen sound device and its channel and frequency setup, and converts that setup to
 * and from a SoundMode.
 */
using System;
using System.Xml.Serialization;
using cymeRo.Base.SoundSource;

namespace cymeRo.Recorder
{
	public class SoundSettings
	{
		public SoundSettings()
		{
			Frequency = 0;
			Channels = SoundChannels.Stereo;
		}

		public string ModelName
		{
			get;
			set;
		}

		public string DevicePath
		{
			get;
			set;
		}

		public SoundChannels Channels
		{
			get;
			set;
		}

		public int Frequency
		{
			get;
			set;
		}

		public bool IsEnabled
		{
			get
			{
				// Enabled depends only on a model name and a device path both being set; Channels
				// and Frequency play no part.
				return !string.IsNullOrEmpty(ModelName) && !string.IsNullOrEmpty(DevicePath);
			}
		}

		public SoundMode GetSoundMode()
		{
			// Frequency starts at 0, so a fresh instance, or one given a null mode, yields null
			// here until a positive frequency is set.
			bool isConsistent = Enum.IsDefined(typeof (SoundChannels), Channels) &&
			                    Frequency > 0;
			if (!isConsistent)
			{
				return null;
			}

			return new SoundMode(Channels, Frequency);
		}

		public void SetSoundMode(SoundMode mode)
		{
			if (mode == null)
			{
				Channels = SoundChannels.Off;
				Frequency = 0;
				return;
			}

			Channels = mode.Channels;
			Frequency = mode.FrequencyHz;
		}
	}
}
