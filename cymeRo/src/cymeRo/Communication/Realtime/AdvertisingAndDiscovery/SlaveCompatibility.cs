/*
 * Decides whether a discovered slave can be used by comparing its advertised API version, and
 * optionally its video mode, against what this side expects; IsCompatible requires both checks to
 * pass.
 */
namespace cymeRo.Communication.Realtime.AdvertisingAndDiscovery
{
	internal sealed class SlaveCompatibility
	{
		private readonly bool hasCompatibleVersion;
		private readonly bool hasCompatibleVideoMode;

		private SlaveCompatibility(bool hasCompatibleVersion, bool hasCompatibleVideoMode)
		{
			this.hasCompatibleVersion = hasCompatibleVersion;
			this.hasCompatibleVideoMode = hasCompatibleVideoMode;
		}

		public static SlaveCompatibility Check(SlaveInfo slave)
		{
			// With no video mode to compare, the video-mode check counts as passed, so only the
			// API version decides IsCompatible.
			return new SlaveCompatibility(slave.APIVersion == ApplicationUtil.APIVersion, true);
		}

		public static SlaveCompatibility Check(string videoMode, SlaveInfo slave)
		{
			bool hasCompatibleVideoMode = false;
			// Version equality compares every component, so 1.2 and 1.2.0 are not equal.
			bool hasCompatibleVersion = slave.APIVersion == ApplicationUtil.APIVersion;
			hasCompatibleVideoMode = slave.VideoMode.Equals(videoMode);
			return new SlaveCompatibility(hasCompatibleVersion, hasCompatibleVideoMode);
		}

		public bool HasCompatibleVersion { get { return hasCompatibleVersion; } }
		public bool HasCompatibleVideoMode { get { return hasCompatibleVideoMode; } }
		public bool IsCompatible { get { return HasCompatibleVersion && HasCompatibleVideoMode; } }
	}
}
