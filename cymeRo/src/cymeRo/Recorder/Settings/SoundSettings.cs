/*
 * Holds the sound capture settings: a model name, a device path, a channel layout and a frequency.
 * Every setter calls OnModified, and the constructor clears that flag after setting its defaults.
 * GetSoundMode and SetSoundMode convert between these fields and a SoundMode object.
 */
using cymeRo.Base.SoundSource;
using System;

namespace cymeRo.Recorder.Settings
{
	public class SoundSettings : SettingsBase
	{
		private string modelName;

		private string devicePath;

		private SoundChannels channels;

		private int frequency;

		public string ModelName
		{
			get
			{
				return modelName;
			}
			set
			{
				modelName = value;
				base.OnModified();
			}
		}

		public string DevicePath
		{
			get
			{
				return devicePath;
			}
			set
			{
				devicePath = value;
				base.OnModified();
			}
		}

		public SoundChannels Channels
		{
			get
			{
				return channels;
			}
			set
			{
				channels = value;
				base.OnModified();
			}
		}

		public int Frequency
		{
			get
			{
				return frequency;
			}
			set
			{
				frequency = value;
				base.OnModified();
			}
		}

		/// <summary>
		/// True only when both ModelName and DevicePath are non-empty; a null or empty value in
		/// either gives false.
		/// </summary>
		public bool IsEnabled
		{
			get
			{
				if (!string.IsNullOrEmpty(ModelName))
				{
					return !string.IsNullOrEmpty(DevicePath);
				}
				return false;
			}
		}

		public SoundSettings()
		{
			Frequency = 0;
			Channels = SoundChannels.Stereo;
			// The setters above raised the modified flag, so clearing it here keeps a fresh
			// instance from counting as changed.
			MarkAsNonModified();
		}

		public SoundMode GetSoundMode()
		{
			// With the constructor defaults (Stereo, 0 Hz) the frequency check fails, so this
			// returns null.
			if (Enum.IsDefined(typeof(SoundChannels), Channels) && Frequency > 0)
			{
				return new SoundMode(Channels, Frequency);
			}
			return null;
		}

		public void SetSoundMode(SoundMode mode)
		{
			// Storing Empty and 0 means a later GetSoundMode returns null again, because a
			// frequency of 0 fails its check.
			if (mode == null)
			{
				Channels = SoundChannels.Empty;
				Frequency = 0;
			}
			else
			{
				Channels = mode.Channels;
				Frequency = mode.FrequencyHz;
			}
		}
	}
}
