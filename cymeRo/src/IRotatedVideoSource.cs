/// <summary>
/// Video source that also reports its Bayer pattern.
/// </summary>
internal interface IRotatedVideoSource : IVideoSource2
{
    BayerPattern GetBayerPattern();
}
