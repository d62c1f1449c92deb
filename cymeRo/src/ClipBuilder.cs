/*
 * Steps a FramePlayer through every frame while tapping each device source's output into a
 * luminance analyzer, then runs pulse detection on the collected luminance. BuildClips saves each
 * source's active sink and lets Update wrap it with a forwarding sink. It raises FrameRendered
 * once per frame and restores the saved sinks even on cancellation or error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using cymeRo.Base.VideoSource;

internal sealed class ClipBuilder
{
	private event EventHandler FrameRendered;

	public void AddFrameHandler(EventHandler handler)
	{
		FrameRendered += handler;
	}

	public void RemoveFrameHandler(EventHandler handler)
	{
		FrameRendered -= handler;
	}

	public IReadOnlyList<FlashDetector> BuildClips(FramePlayer player, IReadOnlyCollection<DeviceSource> sources, CancellationToken cancelToken)
	{
		player.Stop();
		var sinks = sources.Select(s => s.GetActiveSink()).ToList();
		// Analyzers follow the same filtered order as the loop below, so Zip pairs each source
		// with its own analyzer; sources with AGV settings get none.
		var analyzers = sources
			.Where(s => !s.HasAgvSettings())
			.Select(s => new LuminanceAnalyzer(0, player.FrameCount - 1, s.GetSettingsWidth(), s.GetSettingsHeight(), s.GetBitmapFormat()))
			.ToList();

		try
		{
			player.FrameIndex = 0;
			// Sinks are wrapped only once the player sits on frame 0, and the event for frame 0
			// fires before stepping on.
			foreach (var (source, analyzer) in sources.Where(s => !s.HasAgvSettings()).Zip(analyzers, (s, a) => (s, a)))
				Update(source, analyzer);
			FrameRendered?.Invoke(this, EventArgs.Empty);

			for (int i = 1; i < player.FrameCount; i++)
			{
				cancelToken.ThrowIfCancellationRequested();
				player.FrameIndex = i;
				FrameRendered?.Invoke(this, EventArgs.Empty);
			}
		}
		finally
		{
			foreach (var (source, sink) in sources.Zip(sinks, (s, k) => (s, k)))
				source.SetActiveSink(sink);
		}

		var detectors = new List<FlashDetector>();
		foreach (var analyzer in analyzers)
			detectors.Add(PeriodicPulseDetector.DetectPulses(analyzer.GetLuminance(), player.FramesPerSecond));
		return detectors;
	}

	/// <summary>
	/// A bitmap sink keeps receiving frames alongside the forwarder, and a depth sink's frames go
	/// through an image pipeline built for the channel's format. Any other sink is left as is, so
	/// its analyzer receives nothing.
	/// </summary>
	private static void Update(DeviceSource feed, LuminanceAnalyzer analyzer)
	{
		if (feed.HasAgvSettings())
			return;

		IBitmapSink forwarder = new EventForwarder(analyzer);

		var bitmapSink = feed.GetActiveSink() as IBitmapSink;
		if (bitmapSink != null)
		{
			feed.SetActiveSink(new BindingA(forwarder, bitmapSink));
			return;
		}

		var depthSink = feed.GetActiveSink() as IDepthFrameSink;
		if (depthSink == null)
			return;

		RenderChannelDescriptor channelDescriptor = VideoFormatMapper.CreateChannelDescriptor(feed);
		IImageSource imageSource = VideoFormatHandler.ForFormat(channelDescriptor.Channel.Format).CreatePipeline(channelDescriptor.Channel, feed.GetBitmapFormat());
		FrameRotationHandler rotation = new FrameRotationHandler(forwarder, imageSource);
		feed.SetActiveSink(new DualForwarder(rotation, depthSink));
	}
}
