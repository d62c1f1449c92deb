using System;
using System.Collections.Generic;
using System.Linq;
using cytaRia.Imaging;
using ellaZa.Codecs;

/// <summary>
/// Maps each recorded stream's sensor code to the method that builds its decoder and device source.
/// Codes not in the table are never built.
/// </summary>
internal class CodecFactory
{
    private readonly Dictionary<CodecTypeId, CodecCreator> creators;
    private readonly CodecResolver resolver;

    /// <summary>
    /// The table is filled once here and never changed afterwards, so a new codec code must be
    /// added to this initializer.
    /// </summary>
    public CodecFactory(IConverterFactory converterFactory)
    {
        resolver       = new CodecResolver(converterFactory);
        this.creators  = new Dictionary<CodecTypeId, CodecCreator>
        {
            {(CodecTypeId) 299, CreateDepthCodec},
            {(CodecTypeId) 298, CreateDepthCodec},
            {(CodecTypeId) 294, CreateDepthCodec},
            {(CodecTypeId) 293, CreateDepthCodec},

            {(CodecTypeId) 155, CreateImageCodec},
            {(CodecTypeId) 154, CreateImageCodec},
            {(CodecTypeId) 153, CreateImageCodec},

            {(CodecTypeId) 177, CreateBayerCodec},
            {(CodecTypeId) 176, CreateBayerCodec},
            {(CodecTypeId) 173, CreateBayerCodec},

            {(CodecTypeId) 171, CreateRotatedBayerCodec},

            {(CodecTypeId) 166, CreateBitmapCodec},

            {(CodecTypeId) 88,  CreateYuvCodec},
            {(CodecTypeId) 187, CreateYuvCodec},
            {(CodecTypeId) 183, CreateYuvCodec},

            {(CodecTypeId) 501, CreateDeviceCodec},
            {(CodecTypeId) 502, CreateDeviceCodec},

            {(CodecTypeId) 401, CreateSkeletonCodec}
        };
    }

    /// <summary>
    /// Both checks must pass: the resolver has to accept the code, and this factory has to hold a
    /// creator for it. A code known to the resolver but absent from the table is reported
    /// unsupported.
    /// </summary>
    public Boolean IsSupported(Int16 codecTypeId)
    {
        return resolver.IsSupported(codecTypeId) && this.creators.Keys.Contains((CodecTypeId) codecTypeId);
    }

    /// <summary>
    /// Throws NotSupportedException for an unmapped sensor code instead of returning null, so
    /// callers should check IsSupported first.
    /// </summary>
    public IDeviceInfo2 Create(Int32 size, Int32 offset, ISensorCodeProvider model, IRawDataProvider codecConfig, Boolean readPlayers)
    {
        if (!this.creators.TryGetValue((CodecTypeId) model.GetSensorCode(), out var create))
        {
            throw new NotSupportedException(String.Format(ResourceStrings3.UnsupportedSensorCodeMessage(), model.GetSensorCode()));
        }

        return create(size, offset, model, codecConfig, readPlayers);
    }
    #region protected methods

    /// <summary>
    /// Builds the background writer before the source and hands it over. The two factories are only
    /// invoked when the codec actually carries a stored background.
    /// </summary>
    protected virtual DeviceSource CreateCodecInfo(Int32 size, Int32 offset, ISensorCodeProvider model, String deviceStream, IFrameStream codec,
                                                   Func<PixelBufferPair, IBackgroundProcessor> processorFactory, Func<PixelBufferPair, IBackgroundHolder> holderFactory,
                                                   IImageSource imageSource, Boolean readPlayers)
    {
        var backgroundWriter = CreateBackground(codec.Background, codec.IsEnabled(), processorFactory, holderFactory);

        return new DeviceSource(size, offset, model.DeviceModel, model.GetDeviceName(), model.DeviceProperties, deviceStream, codec, backgroundWriter, imageSource, readPlayers);
    }

    /// <summary>
    /// Picks one of three writers. An empty background always gets the shared no-op writer and
    /// neither factory runs. Otherwise subtraction, when enabled, wins over forwarding the stored
    /// background unchanged.
    /// </summary>
    protected IBufferWriter CreateBackground(PixelBufferPair background, Boolean subtract, Func<PixelBufferPair, IBackgroundProcessor> processorFactory, Func<PixelBufferPair, IBackgroundHolder> holderFactory)
    {
        if (background.IsEmpty())
        {
            return EmptyBackground.Instance;
        }

        if (subtract)
        {
            return new BackgroundResult(processorFactory(background));
        }

        return new DataChunkForwarder(holderFactory(background));
    }

    #endregion

    private IDeviceInfo2 CreateDepthCodec(Int32 size, Int32 offset, ISensorCodeProvider model, IRawDataProvider codecConfig, Boolean readPlayers)
    {
        // The cast assumes the resolver returns an IFrameStream for depth codes; any other type
        // throws InvalidCastException here.
        var codec          = (IFrameStream) resolver.Create(model, codecConfig);
        var imageSource    = new ColormapSource(codec.GetSource());
        String deviceStream = String.Format(ResourceStrings3.DepthStreamDescription(), model.DeviceModel);

        return CreateCodecInfo(size, offset, model, deviceStream, codec,
                               background => new BackgroundSettings(background),
                               background => new CalibrationSource(background, model.DeviceModel),
                               imageSource, readPlayers);
    }

    private IDeviceInfo2 CreateImageCodec(Int32 size, Int32 offset, ISensorCodeProvider model, IRawDataProvider codecConfig, Boolean readPlayers)
    {
        var codec          = (IFrameStream) resolver.Create(model, codecConfig);
        // Image and bitmap streams are converted from the codec's own format to BitmapFormat 34
        // for display.
        var imageSource    = new ConvertingBitmapSource(codec.GetSource(), codec.GetFormat(), (BitmapFormat) 34);
        String deviceStream = String.Format(ResourceStrings3.ImageStreamDescription(), codec.GetFormat());

        return CreateCodecInfo(size, offset, model, deviceStream, codec,
                               background => new BackgroundSource(background, codec.GetFormat()),
                               background => new FrameConverter(background, codec.GetFormat(), codec.GetFrameWidth(), codec.GetFrameHeight()),
                               imageSource, readPlayers);
    }

    private IDeviceInfo2 CreateBitmapCodec(Int32 size, Int32 offset, ISensorCodeProvider model, IRawDataProvider codecConfig, Boolean readPlayers)
    {
        var codec          = (IFrameStream) resolver.Create(model, codecConfig);
        var imageSource    = new ConvertingBitmapSource(codec.GetSource(), codec.GetFormat(), (BitmapFormat) 34);
        // The bitmap stream label needs the frame info to also implement IOptionalCountSource; if
        // it does not, the cast throws.
        String deviceStream = String.Format(ResourceStrings3.BitmapStreamDescription(), ((IOptionalCountSource) codec.GetSource()).GetQuality());

        return CreateCodecInfo(size, offset, model, deviceStream, codec,
                               background => new BackgroundSource(background, codec.GetFormat()),
                               background => new FrameConverter(background, codec.GetFormat(), codec.GetFrameWidth(), codec.GetFrameHeight()),
                               imageSource, readPlayers);
    }

    private IDeviceInfo2 CreateRotatedBayerCodec(Int32 size, Int32 offset, ISensorCodeProvider model, IRawDataProvider codecConfig, Boolean readPlayers)
    {
        var codec            = (IFrameStream) resolver.Create(model, codecConfig);
        // Only code 171 goes through this path, and its frame info must implement IRotationSource.
        // The pattern read here is shared by the image converter and both background factories, so
        // they all agree.
        var rotationSource   = (IRotationSource) codec.GetSource();
        BayerPattern pattern = rotationSource.GetBayerPattern();
        var imageSource      = new BayerFrameConverter(codec.GetSource(), pattern);
        String deviceStream   = String.Format(ResourceStrings3.RotatedBayerStreamDescription(), rotationSource.GetQuality(), pattern);

        return CreateCodecInfo(size, offset, model, deviceStream, codec,
                               background => new BackgroundFrame(background, codec.GetFrameWidth(), codec.GetFrameHeight(), pattern),
                               background => new BackgroundFrameSource(background, codec.GetFrameWidth(), codec.GetFrameHeight(), pattern),
                               imageSource, readPlayers);
    }

    private IDeviceInfo2 CreateBayerCodec(Int32 size, Int32 offset, ISensorCodeProvider model, IRawDataProvider codecConfig, Boolean readPlayers)
    {
        var codec            = (IFrameStream) resolver.Create(model, codecConfig);
        // The unrotated Bayer codes need frame info implementing IRotatedVideoSource, which the
        // converter then takes whole.
        var rotatedSource    = (IRotatedVideoSource) codec.GetSource();
        BayerPattern pattern = rotatedSource.GetBayerPattern();
        var imageSource      = new BayerFrameConverter(rotatedSource, pattern);
        String deviceStream   = String.Format(ResourceStrings3.BayerStreamDescription(), pattern);

        return CreateCodecInfo(size, offset, model, deviceStream, codec,
                               background => new BackgroundFrame(background, codec.GetFrameWidth(), codec.GetFrameHeight(), pattern),
                               background => new BackgroundFrameSource(background, codec.GetFrameWidth(), codec.GetFrameHeight(), pattern),
                               imageSource, readPlayers);
    }

    private IDeviceInfo2 CreateYuvCodec(Int32 size, Int32 offset, ISensorCodeProvider model, IRawDataProvider codecConfig, Boolean readPlayers)
    {
        var codec           = (IFrameStream) resolver.Create(model, codecConfig);
        // The YUV format is read once and captured by both background lambdas, so subtraction and
        // forwarding use the same layout.
        var yuvSource       = (IYuvSource) codec.GetSource();
        YuvFormat yuvFormat = yuvSource.GetYuvFormat();
        var imageSource     = new YuvToBgrConverter(yuvSource, yuvFormat);
        String deviceStream  = String.Format(ResourceStrings3.YuvStreamDescription(), yuvFormat);

        return CreateCodecInfo(size, offset, model, deviceStream, codec,
                               background => new PixelBackgroundFilter(background, codec.GetFrameWidth(), codec.GetFrameHeight(), yuvFormat),
                               background => new BlockComparer(background, codec.GetFrameWidth(), codec.GetFrameHeight(), yuvFormat),
                               imageSource, readPlayers);
    }

    /// <summary>
    /// Device streams have no background or image source, so readPlayers is not used here.
    /// </summary>
    private IDeviceInfo2 CreateDeviceCodec(Int32 size, Int32 offset, ISensorCodeProvider model, IRawDataProvider codecConfig, Boolean readPlayers)
    {
        var codecSource = (CodecSource) resolver.Create(model, codecConfig);

        return new DeviceInfo3(size, offset, model.DeviceModel, model.GetDeviceName(), model.DeviceProperties, ResourceStrings3.DeviceStreamDescription(), codecSource);
    }

    /// <summary>
    /// Skeleton streams also skip background handling. The resolver must return an ImageCodec for
    /// code 401.
    /// </summary>
    private IDeviceInfo2 CreateSkeletonCodec(Int32 size, Int32 offset, ISensorCodeProvider model, IRawDataProvider codecConfig, Boolean readPlayers)
    {
        var imageCodec     = (ImageCodec) resolver.Create(model, codecConfig);
        String deviceStream = String.Format(ResourceStrings3.SkeletonStreamDescription(), model.DeviceModel);

        return new KinectSkeletonSource(size, offset, model.DeviceModel, model.GetDeviceName(), model.DeviceProperties, deviceStream, imageCodec);
    }

    /// <summary>
    /// Shared no-op writer for streams whose background is empty. It discards every buffer written
    /// to it.
    /// </summary>
    private sealed class EmptyBackground : IBufferWriter
    {
        public static readonly EmptyBackground Instance = new EmptyBackground();

        public void WriteBuffer(Byte[] compressed, Boolean diskFile) { }
    }

    private delegate IDeviceInfo2 CodecCreator(Int32 size, Int32 offset, ISensorCodeProvider model, IRawDataProvider codecConfig, Boolean readPlayers);
}
