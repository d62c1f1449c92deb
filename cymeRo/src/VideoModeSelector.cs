/*
 * Combines the supported modes of several video sources into compound modes, keeping only those
 * that CompressionExtensions accepts.
 */
using System.Collections.Generic;
using System.Linq;
using cymeRo.Base;
using cymeRo.Base.VideoSource;

static class VideoModeSelector
{
	public static IEnumerable<CompoundVideoMode> GetCompoundModes(IEnumerable<IVideoSource> sources)
	{
		return CompoundVideoMode.GetCompoundModes(sources.Select(s => s.SupportedModes)).Where(m => CompressionExtensions.SupportsCompression(m));
	}

	public static CompoundVideoMode GetDefaultCompoundMode(IEnumerable<IVideoSource> sources)
	{
		// The candidates passed in are the compression-filtered modes. Sources is enumerated
		// twice: once here and once inside GetCompoundModes.
		return CompoundVideoMode.GetDefaultCompoundMode(GetCompoundModes(sources), sources.Select(s => s.DefaultMode));
	}
}
