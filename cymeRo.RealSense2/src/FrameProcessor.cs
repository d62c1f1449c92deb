/*
 * Runs optional post-processing on a depth video frame: a spatial filter, then a temporal filter,
 * optionally wrapped in a conversion to disparity and back. Each applied step yields a new frame
 * that is registered with the caller's FramesReleaser for disposal. The tunable options of both
 * filters are exposed as dictionaries built once at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace cymeRo.RealSense2
{
	using Intel.RealSense;
	using cytaRia;

	class FrameProcessor : IDisposable
	{
		private readonly DisparityTransform toDisparity = new DisparityTransform(true);
		private readonly DisparityTransform fromDisparity = new DisparityTransform(false);
		private readonly SpatialFilter spatial = new SpatialFilter();
		private readonly TemporalFilter temporal = new TemporalFilter();

		public FrameProcessor()
		{
			SpatialOptions = CreateOptionsForProcessingBlock(spatial);
			TemporalOptions = CreateOptionsForProcessingBlock(temporal);
		}

		private static IReadOnlyDictionary<Option, RSOption> CreateOptionsForProcessingBlock(ProcessingBlock block)
		{
			return block.Options.ToDictionary(o => o.Key, o => RSOption.CreateForProcessingBlock(block, o.Key));
		}

		public void Dispose()
		{
			DisposableHelper.SafeDispose(toDisparity, spatial, temporal, fromDisparity);
		}

		public bool EnableDisparity { get; set; }
		public bool EnableSpatial { get; set; }
		public IReadOnlyDictionary<Option, RSOption> SpatialOptions { get; }
		public bool EnableTemporal { get; set; }
		public IReadOnlyDictionary<Option, RSOption> TemporalOptions { get; }

		public VideoFrame Process(VideoFrame frame, FramesReleaser framesReleaser)
		{
			// The disparity round trip only happens when at least one filter is enabled.
			// EnableDisparity alone leaves the frame untouched, and with nothing enabled the input
			// frame is returned as is.
			bool workInDisparityDomain = EnableDisparity && (EnableSpatial || EnableTemporal);

			Frame result = frame;

			if (workInDisparityDomain)
			{
				result = result.ApplyFilter(toDisparity).DisposeWith(framesReleaser);
			}

			if (EnableSpatial)
			{
				result = result.ApplyFilter(spatial).DisposeWith(framesReleaser);
			}

			if (EnableTemporal)
			{
				result = result.ApplyFilter(temporal).DisposeWith(framesReleaser);
			}

			if (workInDisparityDomain)
			{
				result = result.ApplyFilter(fromDisparity).DisposeWith(framesReleaser);
			}

			return (VideoFrame)result;
		}
	}
}
