/*
 * Decodes a media file with FFmpeg into fixed-size converted video frames, each paired with the
 * resampled audio that plays until that frame ends. Open takes the first video stream and the
 * first audio stream, wraps each in a StreamDecoder and hands both to a FrameSynchronizer, which
 * converts frames through VideoFrameConverter and AudioResampler. ReadNextFrame pulls packets with
 * av_read_frame and feeds them to the synchronizer until it can hand out a queued frame. Output
 * formats can only be changed while closed, Close releases all per-file state, and Dispose also
 * frees the two native cells made in the constructor, after which Open throws.
 */
using FFmpeg.AutoGen;
using cytaRia;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

sealed unsafe partial class MediaDecoder : IDisposable
{
  /// <summary>
  /// Passed to every StreamDecoder, which sets it as the codec context's thread_count before
  /// opening the codec.
  /// </summary>
  private readonly int desiredThreadCount_;
  /// <summary>
  /// Native cell holding the AVFormatContext pointer; avformat_open_input and avformat_close_input
  /// take its address, so it lives from construction to Dispose across any number of Open/Close
  /// cycles.
  /// </summary>
  private AVFormatContext** avFormatContextPointer_;
  /// <summary>
  /// One packet reused for every av_read_frame; a non-null data field tells Close and ReadNextFrame
  /// that it still holds a reference to release.
  /// </summary>
  private AVPacket* avPacketPointer_;
  /// <summary>
  /// Null while closed and set only at the end of a successful Open; most getters fall back to 0 or
  /// null through it.
  /// </summary>
  private FrameSynchronizer synchronizer_;
  /// <summary>
  /// Set once av_read_frame fails; from then on ReadNextFrame only drains what is queued, with
  /// flushing enabled. Reset by Close.
  /// </summary>
  private bool hadReadEnd_;
  private string videoFileName_;
  /// <summary>
  /// Any format other than BGR24 makes VideoFrameConverter.GetFrameByteCount throw
  /// NotSupportedException, which happens when the first frame is buffered.
  /// </summary>
  private AVPixelFormat videoTargetFmt_ = AVPixelFormat.AV_PIX_FMT_BGR24;
  /// <summary>
  /// Only S16 has a byte size in AudioResampler, and the synchronizer sizes its audio buffer with
  /// it, so other formats make Open throw for files with audio.
  /// </summary>
  private AVSampleFormat audioTargetFmt_ = AVSampleFormat.AV_SAMPLE_FMT_S16;

  public MediaDecoder(int desiredThreadCount = 1)
  {
    desiredThreadCount_ = desiredThreadCount;

    // AllocHGlobal memory is not zeroed, so the context cell and the packet's data field are
    // nulled here; IsOpened, Close and ReadNextFrame test them.
    avFormatContextPointer_ = (AVFormatContext**)Marshal.AllocHGlobal(IntPtr.Size);
    *avFormatContextPointer_ = null;

    avPacketPointer_ = (AVPacket*)Marshal.AllocHGlobal(Marshal.SizeOf<AVPacket>());
    avPacketPointer_->data = null;
  }

  private static readonly TraceWriter trace = new TraceWriter("FFmpegVideoFile");

  public string GetSourcePath()
  {
    return videoFileName_;
  }
  private void SetFileName(string fileName)
  {
    videoFileName_ = fileName;
  }
  public double GetFrameRate()
  {
    // Yields 0 when closed; CalculateExactTime treats any rate not above 0.01 as unknown and
    // returns zero.
    return synchronizer_?.GetVideoStream()?.FrameRate ?? 0;
  }
  public string GetVideoCodecName()
  {
    return synchronizer_?.GetVideoStream()?.GetCodecName();
  }
  public int GetVideoWidth()
  {
    return synchronizer_?.VideoConverter?.GetSourceWidth() ?? 0;
  }
  public int GetVideoHeight()
  {
    return synchronizer_?.VideoConverter?.GetSourceHeight() ?? 0;
  }
  public int GetVideoFrameBufferSize()
  {
    return synchronizer_?.VideoConverter?.GetFrameByteCount() ?? 0;
  }
  public bool HasAudio()
  {
    // True only when a resampler exists with a positive output rate and channel count.
    return synchronizer_.HasAudioStream();
  }
  public int GetAudioChannelCount()
  {
    return synchronizer_.GetAudioResampler()?.GetChannelCount() ?? 0;
  }
  public int GetAudioSampleRate()
  {
    return synchronizer_?.GetAudioResampler()?.GetOutputSampleRate() ?? 0;
  }
  public int GetAudioBytesPerSample()
  {
    return synchronizer_?.GetAudioResampler()?.GetBytesPerSample() ?? 0;
  }
  /// <summary>
  /// Gets frame count in the video (see <see cref="AVStream.nb_frames"/>).
  /// May not be accurate.
  /// </summary>
  public long TotalFrameCount => synchronizer_?.GetVideoStream()?.TotalFrameCount ?? 0L;
  /// <summary>
  /// Counts every frame the video decoder produced, including frames still queued and not yet
  /// returned by ReadNextFrame.
  /// </summary>
  public long GetDecodedFrameCount()
  {
    return synchronizer_?.GetVideoStream()?.GetDecodedFrameCount() ?? 0;
  }

  /// <summary>
  /// Gets the total video duration.
  /// May not be accurate.
  /// </summary>
  public TimeSpan Duration
  {
    get
    {
      return CalculateExactTime(TotalFrameCount);
    }
  }
  /// <summary>
  /// Gets the video playback position.
  /// </summary>
  public TimeSpan Elapsed
  {
    get
    {
      return CalculateExactTime(GetDecodedFrameCount());
    }
  }

  /// <summary>
  /// Gives the time of the last of nFrames frames measured from the first, so one frame is zero; at
  /// 25 fps, 250 frames give (250 - 1) / 25 = 9.96 seconds. Non-positive counts and unknown rates
  /// give zero.
  /// </summary>
  private TimeSpan CalculateExactTime(long nFrames)
  {
    if (!(GetFrameRate() > 0.01) || nFrames <= 0)
      return TimeSpan.Zero;

    return TimeSpanHelper.FromSecondsPrecise((nFrames - 1) / GetFrameRate());
  }

  public bool IsOpened
  {
    get
    {
      return synchronizer_ != null && *avFormatContextPointer_ != null;
    }
  }
  public bool IsDisposed()
  {
    // Dispose nulls both native cells, and nothing else does.
    return avFormatContextPointer_ == null || avPacketPointer_ == null;
  }

  public AVPixelFormat GetPixelFormat()
  {
    return videoTargetFmt_;
  }
  public void SetPixelFormat(AVPixelFormat newFmt)
  {
    // Throws only after Dispose; a closed but undisposed decoder may change its format.
    ThrowIfClosed();
    // The format is fixed into the converter that Open builds, so it can only change while closed.
    if (IsOpened)
      throw new InvalidOperationException($"Unable to change video output format when video is open");

    videoTargetFmt_ = newFmt;
    return;
  }

  public AVSampleFormat GetSampleFormat()
  {
    return audioTargetFmt_;
  }
  public void SetSampleFormat(AVSampleFormat newFmt)
  {
    ThrowIfClosed();
    if (IsOpened)
      throw new InvalidOperationException($"Unable to change video output format when video is open");

    audioTargetFmt_ = newFmt;
    return;
  }

  public void Dispose()
  {
    // Close reads both native cells, so it must run before they are freed.
    Close();

    if (avPacketPointer_ != null)
    {
      Marshal.FreeHGlobal((IntPtr)avPacketPointer_);
      avPacketPointer_ = null;
    }
    if (avFormatContextPointer_ != null)
    {
      Marshal.FreeHGlobal((IntPtr)avFormatContextPointer_);
      avFormatContextPointer_ = null;
    }
  }

  private void ThrowIfClosed()
  {
    if (IsDisposed())
      throw new ObjectDisposedException(typeof(MediaDecoder).Name);
  }

  /// <summary>
  /// Closes any previous file first; on any failure the partly built state is closed again and the
  /// exception rethrown, leaving the decoder closed. Null, empty or whitespace names throw
  /// ArgumentNullException.
  /// </summary>
  public void Open(string fileName)
  {
    if (string.IsNullOrWhiteSpace(fileName))
      throw new ArgumentNullException(nameof(fileName));

    ThrowIfClosed();

    Close();

    try
    {
      trace.Information($"Opening input {fileName}...");

      int ret = ffmpeg.avformat_open_input(avFormatContextPointer_, fileName, null, null);
      if (ret != 0)
        throw new CodedException(ret, $"Could not open file: {fileName}. ");

      AVFormatContext* avFormatContext = *avFormatContextPointer_;

      // Fills the codec parameters of every stream, which AttachStreamDecoder and StreamDecoder
      // read.
      ret = ffmpeg.avformat_find_stream_info(avFormatContext, null);
      if (ret != 0)
        throw new CodedException(ret, $"Could not find stream information. ");

      int i;
      StreamDecoder videoStream = null;
      AVStream* avstr;
      StreamDecoder audioStream = null;

      // Each stream is offered to both slots; a slot takes only the first stream of its type, and
      // later streams are never decoded.
      for (i = 0; i < avFormatContext->nb_streams; i++)
      {
        avstr = avFormatContext->streams[i];
        AttachStreamDecoder(ref videoStream, avstr, AVMediaType.AVMEDIA_TYPE_VIDEO);
        AttachStreamDecoder(ref audioStream, avstr, AVMediaType.AVMEDIA_TYPE_AUDIO);
      }

      // Audio is optional, but a file without video is rejected and the catch below closes the
      // opened context.
      if (videoStream == null)
        throw new CodedException(0, $"No video stream found. ");

      // The synchronizer takes ownership of both decoders and disposes them in its own Dispose.
      synchronizer_ = new FrameSynchronizer(videoStream, videoTargetFmt_, audioStream, audioTargetFmt_);

      SetFileName(fileName);

      trace.Information(EncryptedResourceLoader.GetString(382303671));
    }
    catch
    {
      Close();
      throw;
    }
  }

  /// <summary>
  /// Fills an empty slot with a decoder for avstr when its codec type matches; a filled slot is
  /// left alone. The StreamDecoder constructor throws when no decoder exists, which aborts Open.
  /// </summary>
  private void AttachStreamDecoder(ref StreamDecoder stream, AVStream* avstr, AVMediaType type)
  {
    if (stream == null && avstr != null && avstr->codecpar != null && avstr->codecpar->codec_type == type)
    {
      stream = new StreamDecoder(avstr, desiredThreadCount_);
    }
  }

  /// <summary>
  /// Works on a never-opened, already closed or disposed decoder, since each native step checks its
  /// pointer first.
  /// </summary>
  public void Close()
  {
    trace.Information("Closing video...");

    // The StreamDecoders keep AVStream pointers owned by the format context, so they are released
    // before avformat_close_input frees the streams.
    synchronizer_?.Dispose();
    synchronizer_ = null;

    hadReadEnd_ = false;

    if (avPacketPointer_ != null)
    {
      if (avPacketPointer_->data != null)
        ffmpeg.av_packet_unref(avPacketPointer_);
    }

    if (avFormatContextPointer_ != null && *avFormatContextPointer_ != null)
    {
      ffmpeg.avformat_close_input(avFormatContextPointer_);
      *avFormatContextPointer_ = null;
    }

    SetFileName(null);

    trace.Information("Video closed");
  }


  /// <summary>
  /// Copies one converted frame into dstFrameBytes and the audio that plays until that frame ends
  /// into dstSampleBytes, with sizeRead set to the audio byte count; returns false once input is
  /// exhausted and nothing more is queued. dstFrameBytes must hold GetVideoFrameBufferSize bytes,
  /// and dstSampleBytes is only touched when audio exists.
  /// </summary>
  public bool ReadNextFrame(byte[] dstFrameBytes, byte[] dstSampleBytes, out int sizeRead)
  {
    if (dstFrameBytes == null)
      throw new ArgumentNullException(nameof(dstFrameBytes));

    if (!IsOpened)
      throw new InvalidOperationException($"Unable to read frame: stream has not been opened yet");

    sizeRead = 0;
    // Each pass first tries to hand out a queued frame; failing that, it decodes one more packet
    // and tries again.
    while (true)
    {
      // Passing hadReadEnd_ as flush lets the last frames go out without matching audio, since no
      // more audio can arrive.
      if (synchronizer_.TryReadSamples(dstFrameBytes, dstSampleBytes, out sizeRead, hadReadEnd_))
        return true;// got a frame, normal exit

      if (hadReadEnd_) // no frame but EOF already reached
        return false;

      // Releases the previous pass's reference before av_read_frame refills the same packet.
      if (avPacketPointer_->data != null)
        ffmpeg.av_packet_unref(avPacketPointer_);

      // A negative result is treated as end of input; each decoder is then given an empty packet so
      // it releases the frames it still holds, and later calls only drain frames already queued
      // and then return false.
      if (ffmpeg.av_read_frame(*avFormatContextPointer_, avPacketPointer_) < 0)
      {
        hadReadEnd_ = true; // no frame, we are at EOF
        // An empty packet is the flush request avcodec_send_packet understands; a null data field
        // also stops the next pass and Close from unreferencing it.
        avPacketPointer_->data = null;
        avPacketPointer_->size = 0;
        // One flush packet per stream index; indexes of streams without a decoder are ignored by
        // DecodePacket.
        for (int i = 0; i < (*avFormatContextPointer_)->nb_streams; i++)
        {
          avPacketPointer_->stream_index = i;
          synchronizer_.ProcessPacket(avPacketPointer_);
        }
      }
      else
        synchronizer_.ProcessPacket(avPacketPointer_);

    }
  }

  /// <summary>
  /// Owns the codec context and one reusable AVFrame for a single stream, video or audio, and
  /// counts decoded frames and audio samples for the timing fallbacks below.
  /// </summary>
  private sealed class StreamDecoder : IDisposable
  {
    private unsafe AVFrame* videoAvFrame_;
    private unsafe AVStream* videoAvStream_;
    private unsafe AVCodecContext* videoCodecCtx_;
    private int nFramesRead_ = 0;
    private long audioSamplesRead_ = 0;

    private readonly string codec_;

    /// <summary>
    /// Initializes a new instance of the <see cref="StreamDecoder"/> class.
    /// Opens a media stream that will have frames read sequentially from start to end.
    /// This class creates a decoder, which decodes the stream.
    /// </summary>
    public unsafe StreamDecoder(AVStream* stream, int desiredThreadCount)
    {
      trace.Information($"Attaching stream.{Environment.NewLine}" +
        $"Index = {stream->index}: {stream->codecpar->codec_type}{Environment.NewLine}" +
        $"FrameCount = {stream->nb_frames}{Environment.NewLine}" +
        $"FrameRatePerSec = {stream->r_frame_rate.num}/{stream->r_frame_rate.den}{Environment.NewLine}" +
        $"TimeBase = {stream->time_base.num}/{stream->time_base.den}{Environment.NewLine}" +
        $"StartTime = {stream->start_time}{Environment.NewLine}"
        );

      videoAvStream_ = stream;

      // The stream carries only its codec parameters; the decoding context is this decoder's own.
      videoCodecCtx_ = ffmpeg.avcodec_alloc_context3(null);
      ffmpeg.avcodec_parameters_to_context(videoCodecCtx_, stream->codecpar);

      // avcodec_open2 reads thread_count, so it must be set before the codec is opened.
      videoCodecCtx_->thread_count = desiredThreadCount;

      AVCodec* dec = ffmpeg.avcodec_find_decoder(videoCodecCtx_->codec_id);
      if (dec == null)
        throw new CodedException(0, $"Failed to find codec {videoCodecCtx_->codec_id}");

      codec_ = FFmpegUtils.PtrToString(dec->name);
      trace.Information(string.Format(EncryptedResourceLoader.GetString(382302017), GetCodecName(), videoCodecCtx_->codec_id));

      int ret = ffmpeg.avcodec_open2(videoCodecCtx_, dec, null);

      if (ret != 0)
        throw new CodedException(ret, $"Failed to open codec {GetCodecName()}. ");

      // The same frame receives every decoded picture or sample block; the pointer DecodePacket
      // returns is valid only until its next call.
      videoAvFrame_ = ffmpeg.av_frame_alloc();
      if (videoAvFrame_ == null)
        throw new CodedException(0, $"Failed to create an AVFrame");

      if (IsAudio())
        trace.Information(
          $"Codec Context parameters: {Environment.NewLine}" +
          $"SampleFormat = {videoCodecCtx_->sample_fmt}{Environment.NewLine}" +
          $"ChannelCount = {videoCodecCtx_->ch_layout.nb_channels}{Environment.NewLine}" +
          $"ChannelLayout = {videoCodecCtx_->ch_layout.u.mask}{Environment.NewLine}" +
          $"SampleRate = {videoCodecCtx_->sample_rate}");

      if (IsVideo())
        trace.Information(
          $"Codec Context parameters: {Environment.NewLine}" +
          $"FrameWidth = {videoCodecCtx_->width}{Environment.NewLine}" +
          $"FrameHeight = {videoCodecCtx_->height}{Environment.NewLine}" +
          $"PixelFormat = {videoCodecCtx_->pix_fmt}");
    }

    public unsafe void Dispose()
    {
      if (videoAvFrame_ != null)
      {
        ffmpeg.av_free(videoAvFrame_);
        videoAvFrame_ = null;
      }

      if (videoCodecCtx_ != null)
      {
        AVCodecContext* codecCtx = videoCodecCtx_;
        ffmpeg.avcodec_free_context(&codecCtx);
        videoCodecCtx_ = null;
      }

      videoAvStream_ = null;

      nFramesRead_ = 0;
      audioSamplesRead_ = 0;
    }

    /// <summary>
    /// Sends a packet, or nothing when given null, then receives at most one frame; callers repeat
    /// with null until it returns null to collect every frame a packet produced. Packets of other
    /// streams return null without touching the decoder, while flush packets are sent normally.
    /// </summary>
    public unsafe AVFrame* DecodePacket(AVPacket* packet)
    {
      if (packet != null && packet->stream_index != videoAvStream_->index) // Not our stream
        return null;

      // A null packet only asks for the next frame the decoder already holds.
      var result = packet != null ? ffmpeg.avcodec_send_packet(videoCodecCtx_, packet) : 0;
      // A send answered with EofMarker gives no frame instead of an exception.
      if (result == FFmpegLogger.EofMarker)
        return null; // it's okay, but we don't expect it really

      if (result < 0)
        throw new CodedException(result, "Exception while sending packet. ");

      result = ffmpeg.avcodec_receive_frame(videoCodecCtx_, videoAvFrame_);
      // Either marker means no frame is available now, and the caller moves on to the next packet.
      if (result == FFmpegLogger.StdOutputHandle ||
        result == FFmpegLogger.EofMarker)
        return null;

      if (result < 0)
        throw new CodedException(result, "Exception while receiving frame. ");

      // Counters advance only for returned frames; the timing fallbacks read them after this
      // increment.
      ++nFramesRead_;
      if (IsAudio())
        audioSamplesRead_ += videoAvFrame_->nb_samples;

      return videoAvFrame_;
    }

    public unsafe double FrameRate => FFmpegUtils.ToDouble(videoAvStream_->r_frame_rate);

    /// <summary>
    /// The container's count, which FFmpeg leaves at 0 when unknown, making Duration zero.
    /// </summary>
    public unsafe long TotalFrameCount => videoAvStream_->nb_frames;

    public int GetDecodedFrameCount() => nFramesRead_;
    public string GetCodecName() => codec_;

    public unsafe bool IsAudio() => videoAvStream_->codecpar->codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO;
    public unsafe bool IsVideo() => videoAvStream_->codecpar->codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO;
    /// <summary>
    /// Converts best_effort_timestamp with the stream time base, then subtracts the start time so
    /// times are relative to the stream start: time base 1/1000, start 500 and timestamp 1500 give
    /// 1 s. The count-based value passed as ToTimeSpan's third argument already includes this
    /// frame, so for the first video frame at 25 fps it is 0.04 s.
    /// </summary>
    public unsafe TimeSpan GetFramePresentationTime(AVFrame* frame)
    {
      var initial = (IsAudio() ? TimeSpanHelper.FromSecondsPrecise(audioSamplesRead_ / (double)videoCodecCtx_->sample_rate) : TimeSpanHelper.FromSecondsPrecise(GetDecodedFrameCount() / FrameRate));
      return FFmpegUtils.ToTimeSpan(frame->best_effort_timestamp, videoAvStream_->time_base, initial) - FFmpegUtils.ToTimeSpan(videoAvStream_->start_time, videoAvStream_->time_base, TimeSpan.Zero);
    }
    public unsafe TimeSpan GetFrameDuration(AVFrame* frame)
    {
      // The count-based value is one frame's length: 1024 samples at 48000 Hz give about 21.3 ms,
      // and video at 25 fps gives 40 ms.
      var initial = (IsAudio() ? TimeSpanHelper.FromSecondsPrecise(frame->nb_samples / (double)frame->sample_rate) : TimeSpanHelper.FromSecondsPrecise(1d / FrameRate));
      return FFmpegUtils.ToTimeSpan(frame->duration, videoAvStream_->time_base, initial);
    }

    /// <summary>
    /// Both helpers read the size and formats of the opened codec context at construction.
    /// </summary>
    public unsafe VideoFrameConverter CreateVideoConverter(AVPixelFormat targetFormat)
    {
      return new VideoFrameConverter(videoCodecCtx_, targetFormat);
    }
    public unsafe AudioResampler CreateAudioResampler(AVSampleFormat targetFormat)
    {
      return new AudioResampler(videoCodecCtx_, targetFormat);
    }
  }

  /// <summary>
  /// Pairs decoded video with resampled audio. Video frames are converted at once into pooled byte
  /// arrays and queued with their times; audio is appended to audioBuffer_ with one SampleSegment
  /// per decoded block recording its time span and byte range. TryReadSamples releases the oldest
  /// frame once the audio reaches its end time, then shifts the consumed bytes out of the buffer.
  /// </summary>
  private sealed class FrameSynchronizer : IDisposable
  {
    /// <summary>
    /// Room for ten seconds of output audio, e.g. 48000 Hz × 2 channels × 2 bytes × 10 s =
    /// 1,920,000 bytes; empty when there is no audio.
    /// </summary>
    private readonly byte[] audioBuffer_;
    /// <summary>
    /// Half an output sample period, about 10.4 µs at 48 kHz, absorbing rounding when segment times
    /// are compared; zero without audio.
    /// </summary>
    private readonly TimeSpan tolerance_;
    private StreamDecoder videoStream_;
    private StreamDecoder audioStream_;
    private VideoFrameConverter videoConverter_;
    private AudioResampler audioResampler_;
    private readonly Queue<BufferedFrame> frameQueue_ = new Queue<BufferedFrame>();
    /// <summary>
    /// Buffers of frames already handed out, reused by RentFrame so each frame needs no new array.
    /// </summary>
    private readonly Stack<BufferedFrame> framePool_ = new Stack<BufferedFrame>();
    /// <summary>
    /// Kept in append order with contiguous byte ranges, since each new segment starts at the
    /// previous segment's end offset.
    /// </summary>
    private readonly List<SampleSegment> segments_ = new List<SampleSegment>();

    /// <summary>
    /// Caps the video queue at one second of frames; beyond that, frames stop waiting for audio.
    /// </summary>
    private static readonly TimeSpan MaxQueueDuration = TimeSpanHelper.FromSecondsPrecise(1d);
    private static readonly TimeSpan AudioBufferDuration = TimeSpanHelper.FromSecondsPrecise(10d);

    public FrameSynchronizer(StreamDecoder videoStream, AVPixelFormat pixelFormat, StreamDecoder audioStream, AVSampleFormat sampleFormat)
    {
      SetVideoStream(videoStream);
      SetAudioStream(audioStream);
      // videoStream must not be null; Open guarantees a video decoder before constructing this.
      VideoConverter = videoStream.CreateVideoConverter(pixelFormat);
      SetAudioResampler(audioStream?.CreateAudioResampler(sampleFormat));
      audioBuffer_ = new byte[GetAudioResampler()?.GetBufferSizeFor(AudioBufferDuration) ?? 0];
      if (HasAudioStream())
        tolerance_ = TimeSpanHelper.FromSecondsPrecise(0.5 / GetAudioResampler().GetOutputSampleRate());
    }

    public StreamDecoder GetVideoStream()
    {
      return videoStream_;
    }
    private void SetVideoStream(StreamDecoder stream)
    {
      videoStream_ = stream;
    }
    public StreamDecoder GetAudioStream()
    {
      return audioStream_;
    }
    private void SetAudioStream(StreamDecoder stream)
    {
      audioStream_ = stream;
    }
    public VideoFrameConverter VideoConverter
    {
      get
      {
        return videoConverter_;
      }
      private set
      {
        videoConverter_ = value;
      }
    }
    public AudioResampler GetAudioResampler()
    {
      return audioResampler_;
    }
    private void SetAudioResampler(AudioResampler resampler)
    {
      audioResampler_ = resampler;
    }
    public bool HasAudioStream()
    {
      return GetAudioResampler() != null && GetAudioResampler().GetOutputSampleRate() > 0 && GetAudioResampler().GetChannelCount() > 0;
    }

    public void Dispose()
    {
      VideoConverter?.Dispose();
      VideoConverter = null;
      GetAudioResampler()?.Dispose();
      SetAudioResampler(null);
      GetVideoStream()?.Dispose();
      SetVideoStream(null);
      GetAudioStream()?.Dispose();
      SetAudioStream(null);
      frameQueue_.Clear();
      framePool_.Clear();
      segments_.Clear();
    }

    /// <summary>
    /// Offers the packet to the video decoder first; if it yields a frame, all frames are drained
    /// and the method returns. Otherwise the audio decoder gets it. Each decoder ignores packets of
    /// other streams, so a packet feeds at most one of them.
    /// </summary>
    public unsafe void ProcessPacket(AVPacket* packet)
    {
      AVFrame* frame = GetVideoStream().DecodePacket(packet);
      if (frame != null)
      {
        do
        {
          BufferedFrame buffered = RentFrame();
          buffered.PresentationTime = GetVideoStream().GetFramePresentationTime(frame);
          buffered.FrameDuration = GetVideoStream().GetFrameDuration(frame);
          VideoConverter.Convert(frame, buffered.Data);
          frameQueue_.Enqueue(buffered);
        } while ((frame = GetVideoStream().DecodePacket(null)) != null);
        return;
      }

      frame = GetAudioStream() != null ? GetAudioStream().DecodePacket(packet) : null;
      if (frame != null)
      {
        do
        {
          SampleSegment segment = new SampleSegment
          {
            StartTime = GetAudioStream().GetFramePresentationTime(frame),
            Duration2 = GetAudioStream().GetFrameDuration(frame)
          };
          // On an empty list LastOrDefault gives a default segment ending at 0, so the first
          // segment starts at the buffer's beginning and each later one follows the previous.
          segment.SampleOffset = segments_.LastOrDefault().GetEndOffset();
          segment.ByteCount = GetAudioResampler().Resample(frame, audioBuffer_, segment.SampleOffset);
          // A segment without bytes or duration is only logged and not kept, so the next block is
          // written at the same offset.
          if (segment.HasDuration())
          {
            // A gap or overlap beyond tolerance between neighbouring segments is logged but the
            // segment is still kept.
            if (segments_.Count != 0 && Abs(segments_.Last().GetEndTime() - segment.StartTime) > tolerance_)
              trace.Information(string.Format(EncryptedResourceLoader.GetString(382300567), segments_.Last().GetEndTime(), segment.StartTime));

            if (segment.ByteCount % GetAudioResampler().GetBytesPerSample() != 0)
              trace.Information(string.Format(EncryptedResourceLoader.GetString(382300641), GetAudioResampler().GetBytesPerSample(), segment.ByteCount));

            segments_.Add(segment);
            continue;
          }
          trace.Warning(string.Format(EncryptedResourceLoader.GetString(382300474), GetAudioStream().GetDecodedFrameCount()));
        } while ((frame = GetAudioStream().DecodePacket(null)) != null);
      }
    }

    private BufferedFrame RentFrame()
    {
      if (framePool_.Count <= 0)
        return new BufferedFrame { Data = new byte[VideoConverter.GetFrameByteCount()] };

      return framePool_.Pop();
    }

    /// <summary>
    /// Hands out the oldest frame once TryTakeSamples has copied audio up to its end, or regardless
    /// when flush is set; then sizeRead holds whatever TryTakeSamples reported.
    /// </summary>
    public bool TryReadSamples(byte[] dstFrameBytes, byte[] dstSampleBytes, out int sizeRead, bool flush)
    {
      sizeRead = 0;
      if (frameQueue_.Count == 0)
        return false;

      BufferedFrame frame = frameQueue_.Peek();
      TimeSpan frameEnd = frame.PresentationTime + frame.FrameDuration;

      // With a full queue this call stops waiting for audio so video keeps moving.
      if (!flush && IsQueueFull())
      {
        trace.Warning(EncryptedResourceLoader.GetString(382300507));
        flush = true;
      }

      if (!TryTakeSamples(frameEnd, dstSampleBytes, out sizeRead) && !flush)
        return false;

      Array.Copy(frame.Data, dstFrameBytes, frame.Data.Length);
      // The data was copied to the caller, so the buffer goes back to the pool for the next rented
      // frame.
      framePool_.Push(frameQueue_.Dequeue());
      return true;
    }

    /// <summary>
    /// At 30 fps the queue is full at 30 frames; with a frame rate of 0 the limit is 0, so any
    /// queued frame counts as full.
    /// </summary>
    private bool IsQueueFull()
    {
      return frameQueue_.Count >= MaxQueueDuration.TotalSeconds * GetVideoStream().FrameRate;
    }

    /// <summary>
    /// Copies buffered audio from the first segment's start up to targetTime and removes it from
    /// the buffer. Returns true without audio or when the target precedes all buffered audio,
    /// copying nothing in both cases, and false while the audio has not reached the target yet.
    /// </summary>
    private bool TryTakeSamples(TimeSpan targetTime, byte[] dstSampleBytes, out int sizeRead)
    {
      sizeRead = 0;
      if (!HasAudioStream())
        return true;

      if (segments_.Count == 0)
        return false;

      // The latest segment whose span, widened by tolerance, holds the target.
      int index = FindLastIndex(segments_, s => s.StartTime + tolerance_ < targetTime && targetTime <= s.GetEndTime() + tolerance_);
      if (index < 0)
      {
        // The target lies at or before all buffered audio, so the frame goes out with no audio
        // instead of waiting.
        if (segments_[0].StartTime + tolerance_ >= targetTime)
        {
          trace.Warning(string.Format(EncryptedResourceLoader.GetString(382300512), targetTime, segments_[0].StartTime));
          return true;
        }
        return false;
      }

      // The first segment's start, rounded down to a whole sample frame; after compaction it is
      // normally 0.
      int startOffset = GetByteOffset(segments_[0], segments_[0].StartTime);
      // Interpolated within the matching segment and rounded down to a whole sample frame.
      int endOffset = GetByteOffset(segments_[index], targetTime);
      if (endOffset < startOffset)
      {
        trace.Information(string.Format(EncryptedResourceLoader.GetString(382300365), startOffset, endOffset));
        endOffset = startOffset;
      }

      int lastOffset = segments_.Last().GetEndOffset();
      if (endOffset > lastOffset)
      {
        trace.Information(string.Format(EncryptedResourceLoader.GetString(382300407), endOffset, lastOffset));
        endOffset = lastOffset;
      }

      sizeRead = endOffset - startOffset;
      // Only the part that fits is copied, yet the buffer below still advances to endOffset.
      if (sizeRead > dstSampleBytes.Length)
      {
        trace.Warning(string.Format(EncryptedResourceLoader.GetString(382300197), dstSampleBytes.Length, sizeRead));
        sizeRead = dstSampleBytes.Length;
      }

      Array.Copy(audioBuffer_, startOffset, dstSampleBytes, 0, sizeRead);

      // Everything was taken, so the next segment will start again at offset 0.
      if (endOffset == lastOffset)
      {
        segments_.Clear();
      }
      else
      {
        // The rest slides to the buffer start, so each remaining offset drops by endOffset.
        Array.Copy(audioBuffer_, endOffset, audioBuffer_, 0, lastOffset - endOffset);
        // Walking backwards keeps indexes valid during RemoveAt: later segments are shifted, the
        // matching one keeps only its part past endOffset, and earlier ones are fully consumed.
        for (int i = segments_.Count - 1; i >= 0; i--)
        {
          if (i > index)
          {
            SampleSegment segment = segments_[i];
            segment.SampleOffset -= endOffset;
            segments_[i] = segment;
          }
          else if (i == index)
          {
            SampleSegment trimmed = TrimSegment(segments_[i], endOffset);
            if (trimmed.HasDuration())
            {
              trimmed.SampleOffset -= endOffset;
              segments_[i] = trimmed;
            }
            else
            {
              segments_.RemoveAt(i);
            }
          }
          else
          {
            segments_.RemoveAt(i);
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Maps a time to a byte offset inside the segment, clamps it to the segment, then rounds the
    /// buffer position down to a whole frame: start 1.00 s, 20 ms, 3840 bytes, offset 1002 and time
    /// 1.01 s give 1920, then 2922 rounded to 2920 with 4-byte frames.
    /// </summary>
    private int GetByteOffset(SampleSegment segment, TimeSpan time)
    {
      TimeSpan delta = time - segment.StartTime;
      // Kept segments always have positive Duration2, and the long product is formed before
      // dividing.
      int offset = (int)(delta.Ticks * segment.ByteCount / segment.Duration2.Ticks);
      if (offset < 0)
      {
        trace.Warning(string.Format(EncryptedResourceLoader.GetString(382301119), offset));
        offset = 0;
      }
      else if (offset > segment.ByteCount)
      {
        trace.Warning(string.Format(EncryptedResourceLoader.GetString(382301147), offset, segment.ByteCount));
        offset = segment.ByteCount;
      }
      return (segment.SampleOffset + offset) / GetAudioResampler().GetFrameSize() * GetAudioResampler().GetFrameSize();
    }

    /// <summary>
    /// Returns the part of the segment from the byte offset on: empty when the offset is at or past
    /// its end, unchanged when at or before its start. Otherwise the start moves by the cut bytes
    /// as time: 1920 bytes at 4 bytes per frame and 48000 Hz are 480 frames, 10 ms.
    /// </summary>
    private SampleSegment TrimSegment(SampleSegment segment, int offset)
    {
      if (offset >= segment.GetEndOffset())
        return default(SampleSegment);

      if (offset <= segment.SampleOffset)
        return segment;

      TimeSpan cut = TimeSpanHelper.FromSecondsPrecise((offset - segment.SampleOffset) / (double)GetAudioResampler().GetFrameSize() / GetAudioResampler().GetOutputSampleRate());
      return new SampleSegment
      {
        StartTime = segment.StartTime + cut,
        Duration2 = segment.Duration2 - cut,
        SampleOffset = offset,
        ByteCount = segment.ByteCount - (offset - segment.SampleOffset)
      };
    }

    private static int FindLastIndex<T>(List<T> list, Func<T, bool> predicate)
    {
      for (int i = list.Count - 1; i >= 0; i--)
      {
        if (predicate(list[i]))
          return i;
      }
      return -1;
    }

    private static TimeSpan Abs(TimeSpan value)
    {
      return TimeSpan.FromTicks(Math.Abs(value.Ticks));
    }

    /// <summary>
    /// SampleOffset and ByteCount locate the block in audioBuffer_; StartTime and Duration2 give
    /// its media time.
    /// </summary>
    internal struct SampleSegment
    {
      public TimeSpan StartTime;
      public TimeSpan Duration2;
      public int SampleOffset;
      public int ByteCount;

      public TimeSpan GetEndTime()
      {
        return StartTime + Duration2;
      }
      public int GetEndOffset()
      {
        return SampleOffset + ByteCount;
      }
      public bool HasDuration()
      {
        return ByteCount > 0 && Duration2 > TimeSpan.Zero;
      }
    }

    internal struct BufferedFrame
    {
      public TimeSpan PresentationTime;
      public TimeSpan FrameDuration;
      public byte[] Data;
    }
  }

  private sealed partial class VideoFrameConverter : IDisposable
  {
    private unsafe SwsContext* swsContext_ = null;
    /// <summary>
    /// Only plane 0 is set, pointing into the destination while it is pinned; other planes stay
    /// null, which fits the single-plane output.
    /// </summary>
    private readonly unsafe byte*[] frameData_ = new byte*[4];
    private readonly int[] frameLinesize_ = new int[4];

    public AVPixelFormat DestinationPixelFormat;
    private readonly int frameWidth_;
    private readonly int frameHeight_;

    public unsafe VideoFrameConverter(AVCodecContext* ctx, AVPixelFormat tgtFmt)
    {
      DestinationPixelFormat = tgtFmt;

      frameWidth_ = ctx->width;
      frameHeight_ = ctx->height;

      // Source and destination sizes match, so only the pixel format changes.
      swsContext_ = ffmpeg.sws_getContext(GetSourceWidth(), GetSourceHeight(), ctx->pix_fmt, GetSourceWidth(), GetSourceHeight(), DestinationPixelFormat, 1 /* SWS_FAST_BILINEAR*/, null, null, null);
      if (swsContext_ == null)
        throw new CodedException(0, $"Failed to create video converter");
    }
    public int GetSourceWidth()
    {
      return frameWidth_;
    }
    public int GetSourceHeight()
    {
      return frameHeight_;
    }

    /// <summary>
    /// Three bytes per pixel for BGR24, so 1920×1080 gives 5760-byte rows and 6,220,800-byte
    /// frames; other formats throw.
    /// </summary>
    public int GetBytesPerPixel()
    {
      if (DestinationPixelFormat != AVPixelFormat.AV_PIX_FMT_BGR24)
        throw new NotSupportedException();
      return 3;
    }
    public int GetRowByteCount()
    {
      return GetSourceWidth() * GetBytesPerPixel();
    }
    public int GetFrameByteCount()
    {
      return GetRowByteCount() * GetSourceHeight();
    }

    /// <summary>
    /// Converts the decoded frame into the destination, whole rows of GetRowByteCount bytes.
    /// </summary>
    public unsafe void Convert(AVFrame* frame, byte[] destination)
    {
      // The array is pinned only inside this block, so frameData_[0] points at it only during
      // sws_scale.
      fixed (byte* target = destination)
      {
        frameData_[0] = target;
        frameLinesize_[0] = GetRowByteCount();
        ffmpeg.sws_scale(swsContext_, frame->data, frame->linesize, 0, GetSourceHeight(), frameData_, frameLinesize_);
      }
    }

    public unsafe void Dispose()
    {
      if (swsContext_ != null)
      {
        ffmpeg.sws_freeContext(swsContext_);
        swsContext_ = null;
      }
    }
  }

  private sealed partial class AudioResampler : IDisposable
  {
    /// <summary>
    /// Output rate is capped at 48000 Hz and channels at 2: 44100 Hz stays, 96000 Hz becomes 48000
    /// Hz, and 6 channels become the default stereo layout.
    /// </summary>
    public AudioResampler(AVCodecContext* ctx, AVSampleFormat tgtFmt = AVSampleFormat.AV_SAMPLE_FMT_S16)
    {
      targetFormat_ = tgtFmt;

      targetSampleRate_ = Math.Min(ctx->sample_rate, 48000);
      targetChannelCount_ = Math.Min(ctx->ch_layout.nb_channels, 2);

      // An unspecified layout means the codec didn't report one, so the default layout for its
      // channel count is used.
      AVChannelLayout sourceLayout = ctx->ch_layout;
      if (sourceLayout.order == AVChannelOrder.AV_CHANNEL_ORDER_UNSPEC)
        ffmpeg.av_channel_layout_default(&sourceLayout, ctx->ch_layout.nb_channels);
      AVChannelLayout targetLayout;
      ffmpeg.av_channel_layout_default(&targetLayout, GetChannelCount());

      SwrContext* swr = null;
      // Output layout, format and rate come first, then the codec's source layout, format and
      // rate.
      ffmpeg.swr_alloc_set_opts2(&swr, &targetLayout, GetOutputSampleFormat(), GetOutputSampleRate(), &sourceLayout, ctx->sample_fmt, ctx->sample_rate, 0, null);
      swrContext_ = swr;
      if (swrContext_ == null)
        throw new CodedException(0, $"Failed to create audio resampling context");

      int initRet = ffmpeg.swr_init(swrContext_);
      if (initRet < 0)
        throw new CodedException(initRet, $"Failed to create audio resampling context");
    }

    private unsafe SwrContext* swrContext_ = null;
    /// <summary>
    /// Created by av_samples_alloc_array_and_samples; freeing takes two av_freep calls, one for the
    /// sample data behind its first pointer and one for the pointer array.
    /// </summary>
    private unsafe byte** swrOutBuffer_ = null;
    /// <summary>
    /// Capacity in samples per channel.
    /// </summary>
    private int swrOutBufferSize_ = 0;
    private readonly int targetChannelCount_;
    private readonly AVSampleFormat targetFormat_;
    private readonly int targetSampleRate_;

    public int GetChannelCount()
    {
      return targetChannelCount_;
    }
    public AVSampleFormat GetOutputSampleFormat()
    {
      return targetFormat_;
    }
    public int GetOutputSampleRate()
    {
      return targetSampleRate_;
    }
    public int GetBytesPerSample()
    {
      if (GetOutputSampleFormat() == AVSampleFormat.AV_SAMPLE_FMT_S16)
        return 2;

      throw new NotSupportedException();
    }
    public int GetFrameSize()
    {
      return GetChannelCount() * GetBytesPerSample();
    }

    public unsafe void Dispose()
    {
      if (swrContext_ != null)
      {
        SwrContext* swr = swrContext_;
        ffmpeg.swr_free(&swr);
        swrContext_ = null;
      }
      if (swrOutBuffer_ != null)
      {
        ffmpeg.av_freep(swrOutBuffer_);
        byte** swrTmp = swrOutBuffer_;
        ffmpeg.av_freep(&swrTmp);
        swrOutBuffer_ = null;
      }
      swrOutBufferSize_ = 0;
    }

    /// <summary>
    /// Bytes for the given time at the output rate, rounded up: 48000 × 4 × 10 = 1,920,000 for ten
    /// seconds of stereo S16.
    /// </summary>
    public int GetBufferSizeFor(TimeSpan duration)
    {
      return (int)Math.Ceiling(GetOutputSampleRate() * GetFrameSize() * duration.TotalSeconds);
    }

    /// <summary>
    /// Resamples the decoded frame into the buffer at the offset and returns the bytes written.
    /// The native output buffer grows to the largest frame seen.
    /// </summary>
    public unsafe int Resample(AVFrame* frame, byte[] buffer, int offset)
    {
      // Expected output includes samples the resampler still holds from earlier calls: no delay
      // and 2048 input samples at 96000 Hz give 2048 × 48000 / 96000 = 1024.
      int sampleCount = (int)ffmpeg.av_rescale_rnd(ffmpeg.swr_get_delay(swrContext_, frame->sample_rate) + frame->nb_samples, GetOutputSampleRate(), frame->sample_rate, AVRounding.AV_ROUND_UP);
      // The buffer only grows; smaller frames reuse it.
      if (sampleCount > swrOutBufferSize_)
      {
        if (swrOutBuffer_ != null)
        {
          ffmpeg.av_freep(swrOutBuffer_);
          byte** swrTmp = swrOutBuffer_;
          ffmpeg.av_freep(&swrTmp);
        }
        byte** outBuffer = null;
        int lineSize;
        int allocRet = ffmpeg.av_samples_alloc_array_and_samples(&outBuffer, &lineSize, GetChannelCount(), sampleCount, GetOutputSampleFormat(), 0);
        if (allocRet < 0)
          throw new CodedException(allocRet, $"Failed to allocate audio samples");
        swrOutBuffer_ = outBuffer;
        swrOutBufferSize_ = sampleCount;
      }

      int converted = ffmpeg.swr_convert(swrContext_, swrOutBuffer_, swrOutBufferSize_, frame->extended_data, frame->nb_samples);
      if (converted < 0)
        throw new CodedException(converted, $"Failed to resample audio");

      // converted counts samples per channel; S16 is interleaved, so plane 0 holds every channel:
      // 1024 samples × 4 bytes = 4096 bytes.
      int byteCount = converted * GetFrameSize();
      Marshal.Copy((IntPtr)swrOutBuffer_[0], buffer, offset, byteCount);
      return byteCount;
    }
  }
}
