/*
 * Pairs a video source with a frame buffer and forwards every buffer call (reading bytes,
 * resetting, subscribing) to that buffer. When no buffer is passed, it creates a SyncByteBuffer
 * sized by the source's GetFrameCount.
 */
using cytaRia.Imaging;
using System;

internal sealed class ForwardingFrameChannel : IBufferedFrameSource, IFrameBuffer
{
	private readonly IVideoSource2 videoSource;

	private readonly IFrameBuffer frameBuffer;

	public ForwardingFrameChannel(IVideoSource2 deviceInfo, IFrameBuffer videoFrameNotification = null)
	{
		this.videoSource = deviceInfo;
		IFrameBuffer buffer = videoFrameNotification;
		if (buffer == null)
		{
			// Only this path reads deviceInfo, so a null source fails here.
			SyncByteBuffer syncBuffer = new SyncByteBuffer(deviceInfo.GetFrameCount());
			buffer = syncBuffer;
		}
		this.frameBuffer = buffer;
	}

	public byte[] GetBytes()
	{
		return this.frameBuffer.GetBytes();
	}

	public void Reset()
	{
		this.frameBuffer.Reset();
	}

	public void Subscribe(Action<byte[]> action)
	{
		this.frameBuffer.Subscribe(action);
	}

	[System.Runtime.CompilerServices.SpecialName]
	public IVideoSource2 GetSource()
	{
		return this.videoSource;
	}
}
