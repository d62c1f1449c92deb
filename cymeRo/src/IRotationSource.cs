/// <summary>
/// Video source that reports a Bayer pattern and a quality value.
/// </summary>
internal interface IRotationSource : IVideoSource2
{
    BayerPattern GetBayerPattern();
    int GetQuality();
}
