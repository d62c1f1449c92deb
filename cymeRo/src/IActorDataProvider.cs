/// <summary>
/// Supplies frame buffers for actor heights, T-poses, takes and skeleton takes, plus the actor
/// count.
/// </summary>
internal interface IActorDataProvider
{
    FrameBuffer[] GetHeightData();
    FrameBuffer[] GetTPoseData();
    FrameBuffer[] GetTakes();
    FrameBuffer GetFirstTake();
    FrameBuffer[] GetSkeletonTakes();
    int GetActorCount();
}
