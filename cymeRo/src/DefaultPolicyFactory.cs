/// <summary>
/// Hands out a new JpegFrameEncoder on each call, passing along the flag set at construction, which
/// is true by default.
/// </summary>
internal sealed class DefaultPolicyFactory : IEncoderProvider
{
    private readonly bool _usesDxAccess;

    public DefaultPolicyFactory(bool usesDxAccess = true)
    {
        _usesDxAccess = usesDxAccess;
    }

    public IFrameEncoder GetEncoder()
    {
        return new JpegFrameEncoder(_usesDxAccess);
    }
}
