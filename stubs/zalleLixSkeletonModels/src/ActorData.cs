// Stand-in: replaces ActorHeightData, ActorTPoseData and TakeData of the maker's zalleLixSkeletonModels library, which no part holds. Written from their callers.
using System.Collections.Generic;

namespace zalleLixSkeletonModels
{
    /// <summary>
    /// Height estimate of one tracked person.
    /// </summary>
    public sealed class ActorHeightData
    {
        public ActorHeightData(ulong trackingId, double? actorHeight, int framesUsedForCalculation)
        {
            TrackingId = trackingId;
            ActorHeight = actorHeight;
            FramesUsedForCalculation = framesUsedForCalculation;
        }

        public ulong TrackingId { get; }

        /// <summary>
        /// In metres; null when it could not be measured.
        /// </summary>
        public double? ActorHeight { get; }

        public int FramesUsedForCalculation { get; }

        public override bool Equals(object obj) =>
            obj is ActorHeightData other && TrackingId == other.TrackingId && ActorHeight == other.ActorHeight && FramesUsedForCalculation == other.FramesUsedForCalculation;

        public override int GetHashCode() => TrackingId.GetHashCode() ^ ActorHeight.GetHashCode() ^ FramesUsedForCalculation;
    }

    /// <summary>
    /// How close one tracked person's pose is to a T-pose in one frame.
    /// </summary>
    public sealed class ActorTPoseData
    {
        public ActorTPoseData(ulong trackingId, bool isTPoseCandidate, double tPoseMismatch, int frameIndex)
        {
            TrackingId = trackingId;
            IsTPoseCandidate = isTPoseCandidate;
            TPoseMismatch = tPoseMismatch;
            FrameIndex = frameIndex;
        }

        public ulong TrackingId { get; }

        public bool IsTPoseCandidate { get; }

        /// <summary>
        /// Mean angle, in radians, between the arm bones and their T-pose directions.
        /// </summary>
        public double TPoseMismatch { get; }

        public int FrameIndex { get; }
    }

    /// <summary>
    /// One take: frames FirstFrame up to, not including, EndFrame, and the T-poses found in it.
    /// </summary>
    public sealed class TakeData
    {
        private readonly List<ActorTPoseData> tPoses = new List<ActorTPoseData>();

        public TakeData(int firstFrame, int endFrame)
        {
            FirstFrame = firstFrame;
            EndFrame = endFrame;
        }

        public int FirstFrame { get; }

        public int EndFrame { get; }

        public IReadOnlyList<ActorTPoseData> TPoses => tPoses;

        public void AddTPose(ActorTPoseData tPose)
        {
            tPoses.Add(tPose);
        }

        public bool IsFrameIn(int frame) => frame >= FirstFrame && frame < EndFrame;
    }
}
