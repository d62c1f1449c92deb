using zalleLixDepthSensorCalibration;
using cytaRia.Imaging;
using zalleLixMath;
using K4AdotNet;
using K4AdotNet.Record;
using K4AdotNet.Sensor;
using cymeRo.Base.VideoSource;
using System;
using System.Runtime.InteropServices;

namespace cymeRo.Kinect4Azure
{
    /// <summary>
    /// A simple class that allows read MKV files with data from an Azure Kinect camera. Files with Body tracks are not supported.
    /// </summary>
    /// This class reads MKV file to the end and returns data consistently, frame by frame.
    public sealed class K4AVideoReader : IDisposable
    {
        /// <summary>
        /// The playback stays open for the reader's lifetime. Only Dispose releases it.
        /// </summary>
        private readonly Playback playback;
        private readonly FrameProcessor frameProcessor;
        private readonly double depthFovHorizontal;
        private readonly double depthFovVertical;

        /// <summary>
        /// Creates an instance for the specified MKV file.
        /// </summary>
        /// <param name="videoFilePath">The path of an MKV file.</param>
        public K4AVideoReader(string videoFilePath)
        {
            // Any failure while reading the file's configuration, calibration or tracks ends up as
            // one ApplicationException, raised after the playback is released.
            try
            {
                playback = new Playback(videoFilePath);

                playback.GetRecordConfiguration(out var config);
                // Only uncompressed colour tracks are converted to BGRA32. MJPEG tracks are left
                // compressed and handed on as JPEG bytes, matching the MJPEG format chosen in
                // GetVideoMode.
                if (config.ColorTrackEnabled && config.ColorResolution != ColorResolution.Off && config.ColorFormat != ImageFormat.ColorMjpg)
                {
                    playback.SetColorConversion(ImageFormat.ColorBgra32);
                }

                playback.GetCalibration(out var calibration);

                // The serial number tag is optional. When it is absent, UniqueDeviceName stays
                // null.
                if (playback.TryGetTag("K4A_DEVICE_SERIAL_NUMBER", out var serialNumber))
                    UniqueDeviceName = serialNumber;

                // Fractional milliseconds are truncated by the cast.
                LengthMilliseconds = (long)playback.RecordLength.TotalMilliseconds;

                VideoMode = GetVideoMode();
                // A file without a depth track gives a null mode. The resulting exception is
                // caught below and reported with the general message.
                if (VideoMode == null)
                    throw new NotSupportedException();

                // The depth-to-camera table and both depth fields of view are computed once from
                // the file's calibration. They do not change while reading.
                DepthToCameraSpaceTable = Helpers.GetDepthToCameraSpaceTable(ref calibration);
                Helpers.GetActualFovsFromDepthToCameraSpaceTable(DepthToCameraSpaceTable, out depthFovHorizontal, out depthFovVertical);

                // The approximation exists only when the file has a colour track; otherwise it is
                // null.
                DepthToColorApproximation = VideoMode.SecondaryChannelDescriptor != null ? Helpers.GetDepthToColorApproximation(ref calibration) : null;
            }
            catch (Exception)
            {
                // The constructor is failing, so no caller can dispose this instance. The playback
                // must be released here.
                playback?.Dispose();
                throw new ApplicationException("Unsupported MKV file content. MKV file must be recorded from Azure Kinect sensor and must contain depth track.");
            }

            // This is created outside the try, after VideoMode is known to be non-null, because
            // the processor sizes its buffers from the mode.
            frameProcessor = new FrameProcessor(VideoMode);
        }

        private VideoMode GetVideoMode()
        {
            playback.GetRecordConfiguration(out var config);

            if (!config.DepthTrackEnabled || config.DepthMode == DepthMode.Off)
                return null;

            return new VideoMode(
                FrameRates.ToNumberHz(config.CameraFps),
                new ChannelDescriptor(VideoFormat.Depth, K4AVideoModes.ToResolution(config.DepthMode)),
                config.ColorTrackEnabled && config.ColorResolution != ColorResolution.Off ? new ChannelDescriptor(config.ColorFormat == ImageFormat.ColorMjpg ? VideoFormat.Jpeg : VideoFormat.BitmapBgr24, K4AVideoModes.ToResolution(config.ColorResolution)) : null);
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes all resources used.
        /// </summary>
        public void Dispose()
        {
            playback.Dispose();
        }

        #endregion

        /// <summary>
        /// Gets the model name of source capture device.
        /// </summary>
        public string ModelName => K4AVideoSourceProvider.DeviceModel.Name;

        /// <summary>
        /// Gets unique name of the device.
        /// </summary>
        /// <remarks>
        /// For detailed description see <see cref="IDepthSensor.UniqueDeviceName"/>.
        /// </remarks>
        /// <seealso cref="IDepthSensor.UniqueDeviceName"/>
        public string UniqueDeviceName { get; }

        /// <summary>
        /// Gets the length of MKV file in milliseconds.
        /// </summary>
        public long LengthMilliseconds { get; }

        /// <summary>
        /// Gets the video mode the reader has decied about for data in MKV file.
        /// </summary>
        public VideoMode VideoMode { get; }

        /// <summary>
        /// Corresponds to <see cref="IDepthSensor.DepthToCameraSpaceTable"/>.
        /// </summary>
        /// <seealso cref="IDepthSensor.DepthToCameraSpaceTable"/>
        public DepthToCameraSpaceTable DepthToCameraSpaceTable { get; }

        /// <summary>
        /// Corresponds to <see cref="IDepthSensor.DepthToColorApproximation"/>.
        /// </summary>
        /// <seealso cref="IDepthSensor.DepthToColorApproximation"/>
        public IDepthToColorApproximation DepthToColorApproximation { get; }

        /// <summary>
        /// Gets horizontal field of view for specified channel.
        /// </summary>
        /// <param name="channel"><see cref="ChannelDescriptor"/> object representing some channel in actual <see cref="VideoMode"/>.</param>
        /// <returns>Horizontal FOV in degrees or <c>null</c> if <paramref name="channel"/> is not actualized.</returns>
        public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            // The depth field of view comes from the calibration table. The colour one is the
            // nominal value for the colour resolution.
            if (channel == VideoMode.PrimaryChannelDescriptor)
            {
                return depthFovHorizontal;
            }
            if (channel == VideoMode.SecondaryChannelDescriptor)
            {
                var colorResolution = K4AVideoModes.ToColorResolution(VideoMode);
                colorResolution.GetNominalFov(out var h, out _);
                return h;
            }
            // A channel that is neither of the mode's descriptors gives null.
            return null;
        }

        /// <summary>
        /// Gets vertical field of view for specified channel.
        /// </summary>
        /// <param name="channel"><see cref="ChannelDescriptor"/> object representing some channel in actual <see cref="VideoMode"/>.</param>
        /// <returns>Vertical FOV in degrees or <c>null</c> if <paramref name="channel"/> is not actualized.</returns>
        public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            if (channel == VideoMode.PrimaryChannelDescriptor)
            {
                return depthFovVertical;
            }
            if (channel == VideoMode.SecondaryChannelDescriptor)
            {
                var colorResolution = K4AVideoModes.ToColorResolution(VideoMode);
                colorResolution.GetNominalFov(out _, out var v);
                return v;
            }
            return null;
        }

        /// <summary>
        /// Gets a depth frame at a current position in MKV file.
        /// </summary>
        public FrameReadyArgs CurrentPrimaryFrame { get; private set; }

        /// <summary>
        /// Gets a secodary (RGB, JPEG, etc.) frame at a current position in MKV file.
        /// </summary>
        /// <remarks>
        /// The value can be <c>null</c> in a case of absence on secondary (color) track in MKV file.
        /// </remarks>
        public FrameReadyArgs CurrentSecondaryFrame { get; private set; }

        /// <summary>
        /// Move reader position to the next pair of frames and get new data.
        /// </summary>
        /// <remarks>
        /// For good performance it's recommended call this method from a dedicated thread. This method works synchronously and can block caller's thread.
        /// </remarks>
        /// <returns>True if new data had been returned. False means that the end of MKV file was reached and no more data is available.</returns>
        public bool Next()
        {
            // End of file, or a missing capture, leaves CurrentPrimaryFrame and
            // CurrentSecondaryFrame with their previous values.
            if (!playback.TryGetNextCapture(out var capture) || capture == null)
                return false;

            ProcessFrame(capture);
            return true;
        }

        private void ProcessFrame(Capture capture)
        {
            // The capture is disposed after both images have been copied out of it.
            using (capture)
            {
                CurrentPrimaryFrame = frameProcessor.ProcessCaptureDepthImage(capture);
                var frameColor = frameProcessor.ProcessCaptureColorImage(capture);
                // When this capture has no usable colour image, the previous colour frame is kept.
                // CurrentSecondaryFrame can therefore be older than CurrentPrimaryFrame.
                if (frameColor != null)
                    CurrentSecondaryFrame = frameColor;
            }
        }

        #region Classes
        private sealed class FrameProcessor : K4AFrameProcessorBase
        {
            private readonly byte[] rawBuffer;

            public FrameProcessor(VideoMode mode) : base(mode)
            {
                // Four bytes per pixel covers BGRA32, for example 1280 x 720 x 4 = 3,686,400
                // bytes. MJPEG data larger than this is rejected by the size check below.
                rawBuffer = mode.SecondaryChannelDescriptor != null ? new byte[mode.SecondaryChannelDescriptor.Resolution.TotalPixels * 4] : null;
            }

            public FrameReadyArgs ProcessCaptureDepthImage(Capture capture) => HandleCaptureDepthImage(capture);

            public FrameReadyArgs ProcessCaptureColorImage(Capture capture)
            {
                // Without a colour channel or buffers, no colour frame is produced and null is
                // returned.
                if (mode.SecondaryChannelDescriptor != null && colorBuffer != null && rawBuffer != null)
                {
                    using (var image = capture.ColorImage)
                    {
                        // Images with another format, a different size, or more bytes than
                        // rawBuffer holds are dropped instead of being copied. The copy below
                        // therefore never writes past the end of rawBuffer.
                        if (image != null && (image.Format == ImageFormat.ColorBgra32 || image.Format == ImageFormat.ColorMjpg) && image.SizeBytes <= rawBuffer.Length &&
                            image.WidthPixels == mode.SecondaryChannelDescriptor.Resolution.Width && image.HeightPixels == mode.SecondaryChannelDescriptor.Resolution.Height)
                        {
                            // The native image memory is copied out before the image is disposed
                            // at the end of the using block.
                            Marshal.Copy(image.Buffer, rawBuffer, 0, image.SizeBytes);

                            int colorLength;
                            if (image.Format == ImageFormat.ColorBgra32)
                            {
                                // BGRA is packed into 3-byte BGR, so the frame uses the whole
                                // colorBuffer.
                                ImageConverters.BgrToBgr(rawBuffer, 4, mode.SecondaryChannelDescriptor.Resolution.TotalPixels, colorBuffer, 3);
                                colorLength = colorBuffer.Length;
                            }
                            else
                            {
                                // MJPEG is copied unchanged, and its length varies per frame. Only
                                // SizeBytes of colorBuffer are meaningful.
                                Buffer.BlockCopy(rawBuffer, 0, colorBuffer, 0, image.SizeBytes);
                                colorLength = image.SizeBytes;
                            }

                            // The returned frame refers to the shared colorBuffer. The next call
                            // overwrites its contents.
                            return new FrameReadyArgs(
                                colorBuffer,
                                colorLength,
                                new VideoResolution(image.WidthPixels, image.HeightPixels),
                                mode.SecondaryChannelDescriptor.Format,
                                ToTimeMilliseconds(image.DeviceTimestamp, image.SystemTimestamp),
                                null
                            );
                        }
                    }
                }
                return null;
            }
        }
        #endregion
    }
}
