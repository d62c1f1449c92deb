/// <summary>
/// Hands out a frame encoder.
/// </summary>
internal interface IEncoderProvider
{
    IFrameEncoder GetEncoder();
}
