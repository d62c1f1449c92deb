/// <summary>
/// Builds display channels for device feeds. Each method creates a channel, copies its name and,
/// where the source has them, image size and pixel format. It then registers a sink or listener on
/// the source so that later frames flow into that channel. A channel is returned only after this
/// wiring, so callers get one that is already attached to its source.
/// </summary>
internal static class ChannelFactory2
{
	public static zensaNix.VideoPanel.BitmapVideoPanelChannel CreateBitmapChannel(DeviceSource source)
	{
		zensaNix.VideoPanel.BitmapVideoPanelChannel bitmapVideoPanelChannel = new zensaNix.VideoPanel.BitmapVideoPanelChannel();
		bitmapVideoPanelChannel.Name = source.GetFirmwareVersion();
		bitmapVideoPanelChannel.ImageWidth = source.GetSettingsWidth();
		bitmapVideoPanelChannel.ImageHeight = source.GetSettingsHeight();
		bitmapVideoPanelChannel.PixelFormat = PixelFormatMapper.ToPixelFormat(source.GetBitmapFormat());
		source.SetActiveSink(new BitmapPanelChannelAdapter(bitmapVideoPanelChannel));
		return bitmapVideoPanelChannel;
	}


	public static OverlayVideoChannel CreateVideoChannel(DeviceSource source, KinectSkeletonSource skeletonSource)
	{
		OverlayVideoChannel channel = new OverlayVideoChannel();
		// The name is a format string filled with the firmware versions of both the video source
		// and the skeleton source.
		channel.Name = string.Format(EncryptedResourceLoader.GetString(382323418), source.GetFirmwareVersion(), skeletonSource.GetFirmwareVersion());
		channel.ImageWidth = source.GetSettingsWidth();
		channel.ImageHeight = source.GetSettingsHeight();
		channel.PixelFormat = PixelFormatMapper.ToPixelFormat(source.GetBitmapFormat());
		source.SetActiveSink(channel.GetChannelAdapter());
		skeletonSource.SetCurrentFrame(channel.GetDrawingSource());
		return channel;
	}


	public static GyroVideoChannel CreateDataChannel(DeviceInfo3 device)
	{
		// Every data channel built here is given the model returned by GetSharedModel.
		GyroVideoChannel channel = new GyroVideoChannel(GyroVideoChannel.GetSharedModel());
		channel.Name = device.GetFirmwareVersion();
		device.SetCurrentFrame(new ChannelListener(channel));
		return channel;
	}
}
