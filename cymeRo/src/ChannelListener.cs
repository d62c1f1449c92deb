using zalleLixMath;

/// <summary>
/// Turns the gyro channel's device model by each orientation a played-back gyro track applies.
/// </summary>
internal sealed class ChannelListener : IOrientationSink
{
    private readonly GyroVideoChannel channel;

    public ChannelListener(GyroVideoChannel channel)
    {
        this.channel = channel;
    }

    public void ApplyOrientation(Quaternion orientation)
    {
        channel.SetOrientation(orientation);
    }
}
