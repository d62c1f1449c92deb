/*
 * Records a range of frames from an IFrameSource into a file. Channels that need undistortion,
 * rotation or depth handling are re-encoded, and the rest are copied as raw bytes. OnStart creates
 * the file, builds one slot per sensor channel through ResolveSink, and writes a header from the
 * slots' data. OnResume runs Capture on a background task, and OnPause cancels it and waits
 * briefly. Capture seeks each frame, lets every slot of a sensor Prepare from the loaded data and
 * then write in channel order, and after the last frame writes an index, closes the file and marks
 * the task Completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using zalleLixDepthSensorCalibration;
using cytaRia;
using cytaRia.Imaging;
using cymeRo.Base.VideoSource;
using cymeRo.Rendering.SharpDX;
using TaskStatus = cymeRo.Core.Tasks.TaskStatus;

internal sealed class FrameRecorder2 : ProgressTaskBase, IDisposable
{
    private static readonly TraceWriter Trace = new TraceWriter(typeof(FrameRecorder2));
    /// <summary>
    /// Supplies recording info, frame seeking, per-frame data and the frame reader used to build
    /// the index.
    /// </summary>
    private readonly IFrameSource m_capture;
    /// <summary>
    /// Gives the inclusive first and last frame numbers to record, plus the FrameCount used as the
    /// progress denominator.
    /// </summary>
    private readonly FrameRange m_sessionDescriptor;
    private FileStream m_stream;
    private FrameStreamWriter m_writer;
    /// <summary>
    /// Slots indexed [sensor][channel], mirroring the recording info's frame entries. They are
    /// built once in OnStart and used by the header, by capture and by Dispose.
    /// </summary>
    private IFrameSlot[][] m_rowFrames;
    /// <summary>
    /// Exists only while a capture task runs; OnPause disposes and clears it.
    /// </summary>
    private CancellationTokenSource m_cts;
    private Task<int> m_captureTask;
    /// <summary>
    /// Channels that may need processing. When null, every channel is recorded as plain bytes. It
    /// must be set before OnStart because slots are resolved there.
    /// </summary>
    private IEnumerable<UndistortedFrameSource> m_channels;
    private int m_colorCompressionQuality;

    public FrameRecorder2(IFrameSource capture, FrameRange sessionDescriptor)
    {
        m_capture = capture;
        m_sessionDescriptor = sessionDescriptor;
    }

    /// <summary>
    /// Finds the channel whose vendor id equals the sensor index and whose product id equals the
    /// channel index; SingleOrDefault throws if two channels match. With no match, or a channel
    /// that neither undistorts, has camera parameters nor changes rotation, the bytes are copied as
    /// they are. Otherwise depth channels (HasAgvSettings) win, then the rendered pipeline when its
    /// factory is available, else the bitmap-based camera slot.
    /// </summary>
    private IFrameSlot ResolveSink(int sensorIndex, int sensorChannel)
    {
        var code = m_capture.GetRecordingInfo().GetFrameEntries()[sensorIndex].GetFrameList()[sensorChannel];
        var channels = GetCameraFrames();
        var currentChannel = channels?
            .SingleOrDefault(ch => ch.GetVendorId() == sensorIndex && ch.GetProductId() == sensorChannel);
        // && binds tighter than ||, so the three channel conditions together form the second
        // alternative.
        if (currentChannel == null ||
            !currentChannel.IsUndistorting() &&
            currentChannel.CameraParameters == null &&
            currentChannel.GetRotation2() == currentChannel.VideoRotation)
        {
            return new PlainFrameSlot(sensorIndex, sensorChannel, code);
        }

        if (currentChannel.HasAgvSettings())
        {
            return new DepthFrameSlot(code, currentChannel);
        }
        else if (ColorCameraProcessingPipelineFactory.IsAvailable)
        {
            return new RenderedFrameSlot(code, currentChannel, ColorCompressionQuality, new ColorCameraProcessingPipelineFactory());
        }

        return new CameraFrameSlot(code, currentChannel, ColorCompressionQuality);
    }

    /// <summary>
    /// Releases the token source, writer, stream and every disposable slot. If the task never
    /// reached Completed, for example after a pause or a fault, the output file is deleted; a
    /// failed delete is only logged.
    /// </summary>
    public void Dispose()
    {
        ApplicationHelpers.DisposeAll(new IDisposable[] { m_cts, m_writer, m_stream });
        ApplicationHelpers.DisposeAll(m_rowFrames != null ? m_rowFrames.SelectMany(row => row).OfType<IDisposable>() : null);

        if (Status != TaskStatus.Completed)
        {
            try
            {
                File.Delete(GetDescription());
            }
            catch (Exception ex)
            {
                Trace.Warning(ex, EncryptedResourceLoader.GetString(382306765) + GetDescription());
            }
        }
    }

    public IEnumerable<UndistortedFrameSource> GetCameraFrames()
    {
        return m_channels;
    }

    public void SetCameraFrames(IEnumerable<UndistortedFrameSource> value)
    {
        m_channels = value;
    }

    /// <summary>
    /// JPEG quality handed to the color slots. It is read when OnStart resolves the slots, so it
    /// must be set before then.
    /// </summary>
    public int ColorCompressionQuality
    {
        get { return m_colorCompressionQuality; }
        set { m_colorCompressionQuality = value; }
    }

    /// <summary>
    /// Returns the writer's next frame index, which is the number of finished frames, or 0 before
    /// OnStart creates the writer. The lock pairs with the one around EndFrame on the capture
    /// thread.
    /// </summary>
    public int GetWrittenFrameCount()
    {
        if (m_writer == null)
        {
            return 0;
        }

        lock (m_writer)
        {
            return m_writer.GetNextFrameIndex();
        }
    }

    /// <summary>
    /// If the file named by GetDescription cannot be created, the error is logged and exposed
    /// through ErrorMessage, and no writer, slots or header are created.
    /// </summary>
    protected override void OnStart()
    {
        try
        {
            m_stream = File.Create(GetDescription());
        }
        catch (Exception ex)
        {
            Trace.Warning(ex, EncryptedResourceLoader.GetString(382306784));
            ErrorMessage = EncryptedResourceLoader.GetString(382306591) + GetDescription() + EncryptedResourceLoader.GetString(382314406);
            return;
        }

        m_writer = new FrameStreamWriter(m_stream);
        // The slots must exist before CreateMetadata, which reads each slot's data into the
        // header.
        m_rowFrames = ComputeRowFrames();

        var metadata = CreateMetadata();
        m_writer.WriteHeader(metadata);

        Progress = 0;
    }

    /// <summary>
    /// Two sensors with three channels and one channel give rowFrames[0] of length 3 and
    /// rowFrames[1] of length 1.
    /// </summary>
    private IFrameSlot[][] ComputeRowFrames()
    {
        var rowFrames = m_capture.GetRecordingInfo().GetFrameEntries().Select(
            (sensor, sensorIndex) => sensor.GetFrameList().Select(
                (channel, channelIndex) =>
                {
                    return ResolveSink(sensorIndex, channelIndex);
                })
                .ToArray())
                .ToArray();

        return rowFrames;
    }

    /// <summary>
    /// Starts from the recording info and replaces each channel entry with its slot's device info,
    /// so re-encoded channels describe their new encoding. Segments and entries must line up with
    /// m_rowFrames index by index.
    /// </summary>
    private CaptureMetadata CreateMetadata()
    {
        var metadata = new CaptureMetadata(m_capture.GetRecordingInfo());
        for (int si = 0; si < metadata.Segments.Count; si++)
        {
            for (int i = 0; i < metadata.Segments[si].Entries.Count; i++)
            {
                metadata.Segments[si].Entries[i] = m_rowFrames[si][i].GetData();
            }
        }

        return metadata;
    }

    /// <summary>
    /// Builds the index from the source's frame reader. For each sensor, a mapper made from that
    /// sensor's frame info receives every block together with the session's start and end frame.
    /// </summary>
    private ItemSet CreateIndex()
    {
        var index = new ItemSet(m_capture.GetFrameReader());
        var factory = new ModelFactory();
        for (int si = 0; si < index.Items.Count; si++)
        {
            IFrameMapper mapper = factory.Create(m_capture.GetRecordingInfo().GetFrameEntries()[si].GetFrameInfo());
            foreach (ByteBlock block in index.Items[si].Items)
            {
                mapper.DrawFrame(block, m_sessionDescriptor.GetStart(), m_sessionDescriptor.GetEnd());
            }
        }

        return index;
    }

    protected override void DoCreateResources()
    {
        InitializeDepartureCalculator(100, 20);
    }

    /// <summary>
    /// A fresh token is created for each resume. The continuation reports faults, but not
    /// cancellation.
    /// </summary>
    protected override void OnResume()
    {
        m_cts = new CancellationTokenSource();

        m_captureTask = Task.Run(new Func<int>(Capture), m_cts.Token);
        m_captureTask.ContinueWith(CaptureTaskExceptionHandler);
    }

    /// <summary>
    /// Requests cancellation and waits at most 2000 ms, swallowing whatever Wait throws. Returns
    /// true only if the task ended as Canceled. A task still running after the timeout, or one that
    /// finished or faulted, gives false.
    /// </summary>
    protected override bool OnPause()
    {
        m_cts.Cancel();
        try
        {
            m_captureTask.Wait(2000);
        }
        catch
        {
        }

        DisposableHelper.SafeDisposeAndClear(ref m_cts);

        return m_captureTask.IsCanceled;
    }

    /// <summary>
    /// Runs on the background task and returns the number of frames written during this run.
    /// </summary>
    private int Capture()
    {
        int count = 0;

        // Resumes after the frames already written. With start 100 and 30 frames written, the loop
        // begins at 130 and runs through the end frame inclusive.
        for (int i = m_sessionDescriptor.GetStart() + GetWrittenFrameCount(); i <= m_sessionDescriptor.GetEnd(); i++)
        {
            // Cancellation is checked only between frames, so a started frame is always finished.
            // Throwing with the task's own token makes the task end as Canceled.
            m_cts.Token.ThrowIfCancellationRequested();

            // Moves the source to frame i; the frame data read in WriteMultiSensorCaptureMetadata
            // comes from this frame.
            m_capture.IsFrameAvailable(i);

            WriteMultiSensorCaptureMetadata();

            ++count;

            // Progress is the fraction of the session's FrameCount written so far, and it is
            // assigned through TryInvokeSynchronized.
            TryInvokeSynchronized(() => Progress = (double)GetWrittenFrameCount() / m_sessionDescriptor.FrameCount);
        }
        {
            // Reached only when the loop runs to the end without cancellation. The index follows
            // the last frame, and writer and stream are closed before Completed is reported, which
            // tells Dispose to keep the file.
            var index = CreateIndex();
            m_writer.WriteIndex(index);
            m_writer.Dispose();
            m_stream.Close();
            TryInvokeSynchronized(() => Status = TaskStatus.Completed);
            return count;
        }
    }

    /// <summary>
    /// Writes one frame as one data block per sensor, each holding that sensor's channels in
    /// channel order.
    /// </summary>
    private void WriteMultiSensorCaptureMetadata()
    {
        m_writer.BeginFrame();
        for (int si = 0; si < this.m_rowFrames.Length; si++)
        {
            var rfs = this.m_rowFrames[si];
            // Every slot reads the frame that IsFrameAvailable loaded. Prepare must finish before the
            // next seek replaces that frame.
            var frameData = m_capture.GetFrameData();

            // Prepare runs for all channels of the sensor in parallel and finishes before any
            // write. Writing stays sequential so the channel order in the file is fixed.
            Parallel.For(0, rfs.Length, i => rfs[i].Prepare(frameData));

            m_writer.BeginFrameData(si);
            for (int i = 0; i < rfs.Length; i++)
            {
                rfs[i].WriteTo(m_writer);
            }

            m_writer.EndFrameData();
        }
        // Locked so GetWrittenFrameCount sees the index advance only after the whole frame is
        // done.
        lock (m_writer)
        {
            m_writer.EndFrame();
        }
    }

    /// <summary>
    /// Runs when the capture task ends in any state. Only a fault is logged and copied to
    /// ErrorMessage on the synchronized context.
    /// </summary>
    private void CaptureTaskExceptionHandler(Task<int> t)
    {
        if (t.Status == System.Threading.Tasks.TaskStatus.Faulted)
        {
            var ex = t.Exception.UnwrapOne();
            Trace.Warning(ex, EncryptedResourceLoader.GetString(382306618));
            TryInvokeSynchronized(() => ErrorMessage = ex.Message);
        }
    }

    /// <summary>
    /// Per-channel recording strategy. GetData supplies the header entry, Prepare is called once
    /// per frame with that frame's data, and WriteTo then emits the channel's bytes.
    /// </summary>
    private interface IFrameSlot
    {
        DeviceInfo4 GetData();

        void Prepare(ITimedDataReader reader);

        void WriteTo(FrameStreamWriter writer);
    }

    /// <summary>
    /// Copies the channel's bytes from the source frame without re-encoding.
    /// </summary>
    private sealed class PlainFrameSlot : IFrameSlot
    {
        private readonly int m_sensorIndex;
        private readonly int m_sensorChannel;
        private readonly DeviceInfo4 m_deviceInfo;
        private byte[] m_rawData;
        private int m_rawLength;
        private int m_rawOffset;
        private TimeSpan? m_pts;

        public PlainFrameSlot(int sensorIndex, int sensorChannel, ISensorCodeProvider code)
        {
            this.m_sensorIndex = sensorIndex;
            this.m_sensorChannel = sensorChannel;
            m_deviceInfo = new DeviceInfo4(code);
        }

        public DeviceInfo4 GetData()
        {
            return m_deviceInfo;
        }

        public void Prepare(ITimedDataReader reader)
        {
            this.m_rawData = reader.GetRawData();
            // GetRange yields length before offset; WriteTo hands them to the writer in offset,
            // length order.
            reader.GetRange(this.m_sensorIndex, this.m_sensorChannel, out this.m_rawLength, out this.m_rawOffset);
            // A null timestamp means no duration is recorded for this channel in this frame.
            this.m_pts = reader.GetTimestamp(this.m_sensorIndex, this.m_sensorChannel);
        }

        public void WriteTo(FrameStreamWriter writer)
        {
            writer.WriteFrameBytes(this.m_sensorChannel, this.m_rawData, this.m_rawOffset, this.m_rawLength);
            if (m_pts != null)
            {
                writer.RecordFrameDuration(this.m_sensorChannel, m_pts.Value);
            }
        }
    }

    /// <summary>
    /// Renders the channel through the color camera processing pipeline into a Bgr32 buffer, then
    /// JPEG-encodes it.
    /// </summary>
    private sealed class RenderedFrameSlot : IFrameSlot, IDepthFrameSink, IFrameSink, IDisposable
    {
        private readonly UndistortedFrameSource _backgroundVideoChannel;
        private readonly ICameraRenderingPipeline<byte[]> _pipeline;
        private readonly VideoFrameRenderer<byte[]> _rowFrame;
        private readonly JpegFrameEncoder2 _encoder;
        private readonly byte[] _encodedColorImage;
        private int _encodedFrameSize;
        private TimeSpan? _pts;

        public RenderedFrameSlot(ISensorCodeProvider code, UndistortedFrameSource backgroundVideoChannel, int videoCompressionQuality, ICameraRenderingPipelineFactory<byte[]> factory)
        {
            _backgroundVideoChannel = backgroundVideoChannel;
            var channelDescriptor = VideoFormatMapper.CreateChannelDescriptor(backgroundVideoChannel);
            _pipeline = factory.CreateWithoutBackground(channelDescriptor, null);
            _rowFrame = new VideoFrameRenderer<byte[]>(_pipeline, true);

            // Matches the B8G8R8X8 render format set below, which is the layout the encoder reads
            // from the pipeline destination.
            BitmapFormat bitmapFormat = BitmapFormat.Bgr32;

            double? backgroundHorizontalFieldOfView = backgroundVideoChannel.GetSettings().GetHorizontalFieldOfView();
            double? backgroundVerticalFieldOfView = backgroundVideoChannel.GetSettings().GetVerticalFieldOfView();
            // Calibrated channels take their field of view from the calibration at its scale
            // instead of from the channel settings.
            if (backgroundVideoChannel.CameraParameters != null)
            {
                var calibrationResult = backgroundVideoChannel.CameraParameters.ToCalibrationResult();
                backgroundHorizontalFieldOfView = calibrationResult.HorizontalFov(backgroundVideoChannel.CameraParameters.Scale);
                backgroundVerticalFieldOfView = calibrationResult.VerticalFov(backgroundVideoChannel.CameraParameters.Scale);
            }

            backgroundVideoChannel.SetRenderFormat((IPreRenderFilterable)_pipeline, SharpDX.Toolkit.Graphics.PixelFormat.B8G8R8X8.UNorm);

            var settings = new CameraSettings2();
            settings.SetWidth(backgroundVideoChannel.GetSettingsWidth());
            settings.SetHeight(backgroundVideoChannel.GetSettingsHeight());
            settings.SetHorizontalFieldOfView(backgroundHorizontalFieldOfView);
            settings.SetVerticalFieldOfView(backgroundVerticalFieldOfView);
            settings.SetQuality(videoCompressionQuality);
            // CreateBackground redirects the channel's sink to _rowFrame, so _pipeline and
            // _rowFrame must already be assigned. The channel is pointed back at this slot only
            // afterwards.
            settings.Background = CreateBackground();
            settings.VideoRotation = backgroundVideoChannel.GetRotation2();

            var services = ServiceLocator.GetRequiredService<IEncoderProvider>().GetEncoder();
            _encoder = new JpegFrameEncoder2(settings, bitmapFormat, services, code);

            // Output buffer reused for every frame, sized from the settings' GetFrameCount.
            _encodedColorImage = new byte[settings.GetFrameCount()];

            backgroundVideoChannel.SetActiveSink(this);
            backgroundVideoChannel.HideBackground = false;
        }

        public void Dispose()
        {
            DisposableHelper.SafeDispose(_encoder, _pipeline);
        }

        /// <summary>
        /// Captures two renders, one with the background requested and one without. The destination
        /// is cloned each time because the pipeline reuses it.
        /// </summary>
        private PixelBufferPair CreateBackground()
        {
            _backgroundVideoChannel.SetActiveSink(_rowFrame);
            _backgroundVideoChannel.RequestBackground(true);
            var background = (byte[])_pipeline.Destination.Clone();
            _backgroundVideoChannel.RequestBackground(false);
            var backgroundZNN = (byte[])_pipeline.Destination.Clone();
            return new PixelBufferPair(background, backgroundZNN);
        }

        public DeviceInfo4 GetData()
        {
            return _encoder.GetDeviceInfo();
        }

        /// <summary>
        /// Only hands the frame data to the channel and keeps the timestamp. Encoding happens in
        /// PushFrame, the callback on the channel's active sink.
        /// </summary>
        public void Prepare(ITimedDataReader reader)
        {
            _backgroundVideoChannel.SetDataReader(reader);
            _pts = reader.GetTimestamp(_backgroundVideoChannel.GetVendorId(), _backgroundVideoChannel.GetProductId());
        }

        /// <summary>
        /// Renders into the pipeline destination and then encodes it. _encodedFrameSize tells
        /// WriteTo how many bytes of the reused buffer are valid.
        /// </summary>
        void IDepthFrameSink.PushFrame(IBufferedFrameSource frame, VideoRotation videoRotation)
        {
            _rowFrame.PushFrame(frame, videoRotation);
            _encodedFrameSize = _encoder.ReadFrameData(_pipeline.Destination, _pipeline.Destination.Length, _encodedColorImage);
        }

        /// <summary>
        /// The product id matched the channel index in ResolveSink, so it serves as the channel
        /// number here.
        /// </summary>
        public void WriteTo(FrameStreamWriter writer)
        {
            writer.WriteFrameBytes(_backgroundVideoChannel.GetProductId(), _encodedColorImage, 0, _encodedFrameSize);
            if (_pts != null)
            {
                writer.RecordFrameDuration(_backgroundVideoChannel.GetProductId(), _pts.Value);
            }
        }
    }

    /// <summary>
    /// Re-encodes a depth channel using its calibration tables. Channels with CameraParameters are
    /// rejected in the constructor.
    /// </summary>
    private sealed class DepthFrameSlot : IFrameSlot, IDepthFrameSink, IFrameSink, IDisposable
    {
        private readonly UndistortedFrameSource descriptor;
        private readonly BackgroundFrameEncoder _encoder;
        private readonly byte[] _encodedImage;
        private int _encodedFrameSize;
        private TimeSpan? pts;

        public DepthFrameSlot(ISensorCodeProvider code, UndistortedFrameSource descriptor)
        {
            if (descriptor.CameraParameters != null)
            {
                throw new NotSupportedException(EncryptedResourceLoader.GetString(382306698));
            }

            // Throws InvalidCastException unless the channel's settings also provide calibration
            // tables.
            var calibration = (ICalibrationSource)descriptor.GetSettings();
            var state = new DepthCalibrationState();
            state.SetWidth(descriptor.GetSettingsWidth());
            state.SetHeight(descriptor.GetSettingsHeight());
            state.SetHorizontalFieldOfView(descriptor.GetSettings().GetHorizontalFieldOfView());
            state.SetVerticalFieldOfView(descriptor.GetSettings().GetVerticalFieldOfView());
            state.Background = descriptor.GetSettings().Background;
            state.SetCameraSpaceTable(calibration.GetCameraSpaceTable());
            state.SetApproximation(calibration.GetColorApproximation());
            state.VideoRotation = descriptor.GetRotation2();

            _encoder = new BackgroundFrameEncoder(true, state, code);
            _encodedImage = new byte[_encoder.GetSource().GetFrameCount()];

            this.descriptor = descriptor;
            // Depth frames are taken with the background hidden, unlike the two color slots.
            descriptor.HideBackground = true;
            descriptor.SetActiveSink(this);
        }

        public void Dispose()
        {
            DisposableHelper.SafeDispose(_encoder);
        }

        public DeviceInfo4 GetData()
        {
            return _encoder.GetDeviceInfo();
        }

        public void Prepare(ITimedDataReader reader)
        {
            descriptor.SetDataReader(reader);
            pts = reader.GetTimestamp(descriptor.GetVendorId(), descriptor.GetProductId());
        }

        public void WriteTo(FrameStreamWriter writer)
        {
            writer.WriteFrameBytes(descriptor.GetProductId(), _encodedImage, 0, _encodedFrameSize);
            if (pts != null)
            {
                writer.RecordFrameDuration(descriptor.GetProductId(), pts.Value);
            }
        }

        /// <summary>
        /// Accepts only unrotated frames. Encoding runs when the frame's data reaches the
        /// subscription and sets the byte count WriteTo uses.
        /// </summary>
        void IDepthFrameSink.PushFrame(IBufferedFrameSource frame, VideoRotation videoRotation)
        {
            if (videoRotation != VideoRotation.None)
            {
                throw new InvalidOperationException();
            }
            frame.Subscribe(data => _encodedFrameSize = _encoder.ReadFrameData(data, frame.GetSource().GetFrameCount(), _encodedImage));
        }
    }

    /// <summary>
    /// Fallback color slot. It takes bitmaps from the channel, runs them through the channel's
    /// bitmap processor when the channel is calibrated, and JPEG-encodes them.
    /// </summary>
    private sealed class CameraFrameSlot : IFrameSlot, IBitmapSink, IFrameSink, IDisposable
    {
        private readonly UndistortedFrameSource descriptor;
        private readonly IBitmapProcessor m_processor;
        private readonly JpegFrameEncoder2 _encoder;
        private readonly byte[] _encodedColorImage;
        private int _encodedFrameSize;
        private TimeSpan? pts;

        public CameraFrameSlot(ISensorCodeProvider code, UndistortedFrameSource descriptor, int videoCompressionQuality)
        {
            this.descriptor = descriptor;

            double? horizontalFieldOfView = descriptor.GetSettings().GetHorizontalFieldOfView();
            double? verticalFieldOfView = descriptor.GetSettings().GetVerticalFieldOfView();
            // Uncalibrated channels keep their own bitmap format; with calibration, the
            // processor's output format replaces it.
            BitmapFormat bitmapFormat = descriptor.GetBitmapFormat();
            if (descriptor.CameraParameters != null)
            {
                var calibrationResult = descriptor.CameraParameters.ToCalibrationResult();
                horizontalFieldOfView = calibrationResult.HorizontalFov(descriptor.CameraParameters.Scale);
                verticalFieldOfView = calibrationResult.VerticalFov(descriptor.CameraParameters.Scale);
                m_processor = descriptor.GetBitmapProcessor();
                bitmapFormat = m_processor.GetBitmapFormat();
            }

            var settings = new CameraSettings2();
            settings.SetWidth(descriptor.GetSettingsWidth());
            settings.SetHeight(descriptor.GetSettingsHeight());
            settings.SetHorizontalFieldOfView(horizontalFieldOfView);
            settings.SetVerticalFieldOfView(verticalFieldOfView);
            settings.SetQuality(videoCompressionQuality);
            // Runs after m_processor is set, so background captures go through the same processing
            // as recorded frames.
            settings.Background = CreateBackground();
            settings.VideoRotation = descriptor.GetRotation2();

            var services = ServiceLocator.GetRequiredService<IEncoderProvider>().GetEncoder();
            _encoder = new JpegFrameEncoder2(settings, bitmapFormat, services, code);

            _encodedColorImage = new byte[settings.GetFrameCount()];

            descriptor.HideBackground = false;
            descriptor.SetActiveSink(this);
        }

        public void Dispose()
        {
            DisposableHelper.SafeDispose(_encoder, m_processor);
        }

        /// <summary>
        /// Captures the background and background-free images, each into its own BufferHolder,
        /// filtered by the processor when one exists.
        /// </summary>
        private PixelBufferPair CreateBackground()
        {
            var background = new BufferHolder();
            descriptor.SetActiveSink(m_processor != null ? new FilteredForwarder(background, m_processor) : (IBitmapSink)background);
            descriptor.RequestBackground(true);

            var backgroundZNN = new BufferHolder();
            descriptor.SetActiveSink(m_processor != null ? new FilteredForwarder(backgroundZNN, m_processor) : (IBitmapSink)backgroundZNN);
            descriptor.RequestBackground(false);

            return new PixelBufferPair(background.GetBuffer(), backgroundZNN.GetBuffer());
        }

        public DeviceInfo4 GetData()
        {
            return _encoder.GetDeviceInfo();
        }

        public void Prepare(ITimedDataReader reader)
        {
            descriptor.SetDataReader(reader);
            pts = reader.GetTimestamp(descriptor.GetVendorId(), descriptor.GetProductId());
        }

        public void WriteTo(FrameStreamWriter writer)
        {
            writer.WriteFrameBytes(descriptor.GetProductId(), _encodedColorImage, 0, _encodedFrameSize);
            if (pts != null)
            {
                writer.RecordFrameDuration(descriptor.GetProductId(), pts.Value);
            }
        }

        void IBitmapSink.Submit(IBitmapInfoProvider bitmap)
        {
            // Uses the processed bitmap when a processor exists, otherwise the bitmap as
            // submitted.
            var source = m_processor?.ProcessBitmap(bitmap) ?? bitmap;
            source.Subscribe(data => _encodedFrameSize = _encoder.ReadFrameData(data, source.GetBitmapInfo().ImageSizeInBytes, _encodedColorImage));
        }

        /// <summary>
        /// Sink that keeps a copy of the last submitted bitmap. GetBuffer returns null until Submit
        /// has run.
        /// </summary>
        internal sealed class BufferHolder : IBitmapSink, IFrameSink
        {
            private byte[] m_buffer;

            public byte[] GetBuffer()
            {
                return m_buffer;
            }

            private void SetBuffer(byte[] buffer)
            {
                m_buffer = buffer;
            }

            public void Submit(IBitmapInfoProvider bitmap)
            {
                var bitmapInfo = bitmap.GetBitmapInfo();
                // A new buffer is allocated on every submit, sized to the bitmap's
                // ImageSizeInBytes.
                SetBuffer(new byte[bitmapInfo.ImageSizeInBytes]);
                bitmap.Subscribe(CopyData);
            }

            private void CopyData(byte[] data)
            {
                // Copies exactly the holder's buffer length, so the incoming data must be at least
                // that long.
                Buffer.BlockCopy(data, 0, GetBuffer(), 0, GetBuffer().Length);
            }
        }
    }
}
