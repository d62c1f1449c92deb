using System;
using System.IO;
using cytaRia.Imaging;

internal sealed class VideoRecorder : IDisposable
{
	private readonly string path;

	private readonly int width;

	private readonly int height;

	private readonly FrameStreamWriter writer;

	private readonly LuminanceCalculator luminanceCalculator;

	private bool disposed;

	private readonly ProcessingSession videoTrack;

	private readonly StreamDecoderAdapter audioTrack;

	public VideoRecorder(string path, int width, int height, double framesPerSecond, bool hasAudio, int audioWidth, int audioHeight, int audioDepth, int quality, LuminanceCalculator luminanceCalculator = null)
	{
		this.path = path;
		this.width = width;
		this.height = height;
		this.luminanceCalculator = luminanceCalculator;
		this.writer = new FrameStreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write));
		var settings = new CameraSettings2();
		settings.Background = this.CreateBackground();
		settings.SetQuality(quality);
		settings.SetHeight(height);
		settings.SetWidth(width);
		this.videoTrack = new ProcessingSession(settings, true);
		VolumeDimensions dimensions = null;
		if (hasAudio)
		{
			dimensions = new VolumeDimensions();
			dimensions.SetWidth(audioWidth);
			dimensions.SetHeight(audioHeight);
			dimensions.SetDepth(audioDepth);
		}
		this.audioTrack = hasAudio ? new StreamDecoderAdapter(dimensions) : null;
		CaptureMetadata metadata = this.CreateMetadata(framesPerSecond);
		this.writer.WriteHeader(metadata);
	}

	public ProcessingSession GetVideoTrack()
	{
		return this.videoTrack;
	}

	public StreamDecoderAdapter GetAudioTrack()
	{
		return this.audioTrack;
	}

	public ProcessingSession CreateVideoTrack(bool isLive)
	{
		return new ProcessingSession(this.GetVideoTrack().GetDevice(), isLive);
	}

	public StreamDecoderAdapter CreateAudioTrack()
	{
		if (this.GetAudioTrack() == null)
		{
			return null;
		}
		return new StreamDecoderAdapter(this.GetAudioTrack().GetSource());
	}

	private PixelBufferPair CreateBackground()
	{
		byte[] buffer = new byte[this.width * this.height * 3];
		return new PixelBufferPair(buffer, buffer);
	}

	private CaptureMetadata CreateMetadata(double framesPerSecond)
	{
		var metadata = new CaptureMetadata { FramesPerSecond = framesPerSecond };
		metadata.SetSettings(CaptureOptions.Converted);
		var colorBlock = new ConfigBlock();
		colorBlock.SetKind(SensorType.Color);
		colorBlock.Entries.Add(this.GetVideoTrack().GetFrameBuffer());
		metadata.Segments.Add(colorBlock);
		if (this.GetAudioTrack() != null)
		{
			var soundBlock = new ConfigBlock();
			soundBlock.SetKind(SensorType.Sound);
			soundBlock.Entries.Add(this.GetAudioTrack().GetResult());
			metadata.Segments.Add(soundBlock);
		}
		return metadata;
	}

	private ItemSet CreateIndex()
	{
		var index = new ItemSet { Items = { new BinaryContainer { Items = { this.GetVideoTrack().GetProcessingResult() } } } };
		if (this.GetAudioTrack() != null)
		{
			index.Items.Add(new BinaryContainer { Items = { this.GetAudioTrack().GetCurrentItem() } });
		}
		return index;
	}

	public void Dispose()
	{
		if (this.disposed)
		{
			return;
		}
		bool success = true;
		try
		{
			if (this.luminanceCalculator != null)
			{
				this.GetVideoTrack().GetSensorParams().SetLuminanceByFrame(Array.ConvertAll(this.luminanceCalculator.GetResult().LuminanceByFrame, luminance => (int)luminance));
			}
			this.writer.WriteIndex(this.CreateIndex());
		}
		catch
		{
			success = false;
		}
		this.writer.Dispose();
		if (!success)
		{
			try
			{
				File.Delete(this.path);
			}
			catch
			{
			}
		}
		this.disposed = true;
	}

	public void WriteFrame(byte[] videoData, int videoLength, byte[] audioData, int audioLength, TimeSpan duration)
	{
		this.writer.BeginFrame();
		this.writer.BeginFrameData(0);
		this.writer.WriteFrameBytes(0, videoData, 0, videoLength);
		this.writer.RecordFrameDuration(0, duration);
		this.writer.EndFrameData();
		if (this.GetAudioTrack() != null)
		{
			this.writer.BeginFrameData(1);
			this.writer.WriteFrameBytes(0, audioData, 0, audioLength);
			this.writer.EndFrameData();
		}
		this.writer.EndFrame();
	}
}
