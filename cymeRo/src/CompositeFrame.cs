using System.Linq;

/// <summary>
/// One frame of the live broadcast: per sensor slot the frame time, the depth points the buffer
/// sink computes from the depth frame, and the skeleton payload.
/// </summary>
internal sealed class CompositeFrame : IRefreshable2
{
    private readonly FrameBuffer3 buffer;

    public CompositeFrame(int sensorCount, int maxDepthPoints, int maxSkeletonSize)
    {
        buffer = new FrameBuffer3(sensorCount, maxDepthPoints, maxSkeletonSize);
    }

    public void Refresh()
    {
        buffer.Reset();
    }

    /// <summary>
    /// The sink writes the points of every sensor's depth frame into the frame's depth tags.
    /// </summary>
    public void CopyTo(IActorDataProvider actorData, IBufferSink bufferSink)
    {
        var depth = actorData.GetHeightData();
        bufferSink.Attach(buffer.FrameTags);
        for (int i = 0; i < depth.Length && i < buffer.GetFrameCapacity(); i++)
        {
            buffer.Timestamps[i] = depth[i].GetTimestamp();
            bufferSink.Write(depth[i].GetData(), 0, depth[i].GetValidLength());
        }
        bufferSink.Flush();
        var skeletons = actorData.GetSkeletonTakes();
        for (int i = 0; skeletons != null && i < skeletons.Length && i < buffer.GetFrameCapacity(); i++)
            buffer.Payloads.AppendSegment(i, skeletons[i].GetData(), 0, skeletons[i].GetValidLength());
        buffer.SetValid(depth.Any());
    }

    /// <summary>
    /// Returns the writer's frame count after this frame.
    /// </summary>
    public int DecomposeFrom(AsyncFrameWriter writer)
    {
        return writer.AppendFrame(buffer);
    }
}
