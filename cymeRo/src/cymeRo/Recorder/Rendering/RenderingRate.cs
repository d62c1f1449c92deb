namespace cymeRo.Recorder.Rendering;

/// <summary>
/// How often the preview of the streaming sources is rendered (SourceBundleInfo.ApplyRenderingRate):
/// Best renders at 30 fps (20 above a million pixels), Good at half that, Off not at all.
/// </summary>
internal enum RenderingRate
{
    Off,
    Good,
    Best
}
