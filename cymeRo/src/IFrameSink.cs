/// <summary>
/// Marker of everything a device hands its decoded frames to (bitmaps, depth frames, skeletons, orientations).
/// </summary>
internal interface IFrameSink
{
}
