using System.Linq;
using cymeRo.Base.VideoSource;
using cymeRo.Rendering.SharpDX;
using zensaNix.VideoPanel;

/// <summary>
/// The preview pipeline factory that camera channels are rendered with: the GPU one when this machine can
/// create its device, else the CPU one, as the recorder falls back.
/// </summary>
internal static class ChannelConfiguration
{
    public static ICameraRenderingPipelineFactory<IVideoPanelChannel> GetPipelineFactory()
    {
        if (!CameraRenderingPipelineFactory.IsAvailable)
        {
            return new CameraPipelineFactory();
        }

        // The GPU pipelines mark background and colour depth as the CPU ones do: background pixels all
        // zero, depth by the CPU palette.
        var markers = new BackgroundMarkers(
            new BackgroundMarkers.RgbMarker(0, 0, 0),
            new BackgroundMarkers.BayerMarker(0, 0, 0, 0),
            new BackgroundMarkers.YuyvMarker(0, 0, 0, 0),
            new BackgroundMarkers.DepthMarker(0));
        uint[] palette = ColormapSource.GetPalette(out ushort minDepth, out ushort maxDepth);
        var colorTable = new DepthColorTable(palette.Select(SharpDX.Color.FromBgra).ToList(), minDepth, maxDepth);
        return new CameraRenderingPipelineFactory(markers, colorTable);
    }
}
