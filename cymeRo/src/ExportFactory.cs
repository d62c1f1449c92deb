/*
 * Turns ExportSettings into a background task configured for AVI video, wave sound or depth PNG
 * export. CreateExport switches on the format and delegates to a builder. Each builder sets the
 * display name from the input file name, the description from the output file name, and the frame
 * source from the video interval. The AVI builder additionally uses the injected CodecFactory, and
 * the other two builders are static.
 */
using System;

using cymeRo.Core.Player;
using cymeRo.Core.Player.Export;

internal sealed class ExportFactory
{
    private readonly CodecFactory codecFactory;
    public ExportFactory(CodecFactory codecFactory)
    {
        this.codecFactory = codecFactory;
    }

    public IBackgroundTask CreateExport(ExportSettings settings)
    {
        switch (settings.ExportFormat)
        {
            case ExportFormat.Avi:
                return InitializeAviConverter(settings);

            case ExportFormat.Wave:
                return InitializeWaveConverter(SoundFormat.Wave, settings);

            case ExportFormat.DepthPng:
                return InitializeDepthConverter(settings);

            default:
                // Any other ExportFormat value throws NotSupportedException, with a message
                // formatted around the format value.
                throw new NotSupportedException(String.Format(EncryptedResourceLoader.GetString(382323786), settings.ExportFormat));
        }
    }

    private ProgressTaskBase InitializeAviConverter(ExportSettings settings)
    {
        var converter = new AviRecorder(codecFactory);
        converter.SetDisplayName(settings.InputFileName);
        converter.SetDescription(settings.OutputFileName);

        // Only the AVI path takes the stream layout, codec and compression quality from the
        // settings.
        converter.SetStreamLayout(settings.Layout);
        converter.SetCodec(settings.Codec);
        converter.SetQuality(settings.CompressionQuality);
        converter.SetFrameSource(settings.VideoInterval);
        return converter;
    }

    private static ProgressTaskBase InitializeWaveConverter(SoundFormat format, ExportSettings settings)
    {
        var converter = new SoundStreamWriter(format);
        converter.SetDisplayName(settings.InputFileName);
        converter.SetDescription(settings.OutputFileName);

        converter.SetFrameSource(settings.VideoInterval);
        return converter;
    }

    private static ProgressTaskBase InitializeDepthConverter(ExportSettings settings)
    {
        var converter = new DepthFrameExporter();
        converter.SetDisplayName(settings.InputFileName);
        converter.SetDescription(settings.OutputFileName);

        converter.SetFrameSource(settings.VideoInterval);
        // The depth exporter is limited to the depth cameras whose indices were selected in the
        // settings.
        converter.SetFrameIndices(settings.SelectedDepthCameraIndices);
        return converter;
    }
}
