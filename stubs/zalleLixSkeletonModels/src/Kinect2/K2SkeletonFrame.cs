// Stand-in: replaces K2SkeletonFrame and K2SkeletonBody of the maker's zalleLixSkeletonModels library (namespace Kinect2), which no part holds. Written from their callers.
using zalleLixMath;

namespace zalleLixSkeletonModels.Kinect2
{
    /// <summary>
    /// The bodies a Kinect v2 tracked in one frame, and the floor it saw.
    /// </summary>
    public sealed class K2SkeletonFrame
    {
        /// <summary>
        /// The bodies array has <paramref name="bodyCount"/> empty slots for the caller to fill.
        /// </summary>
        public K2SkeletonFrame(int bodyCount)
        {
            Bodies = new K2SkeletonBody[bodyCount];
        }

        public K2SkeletonBody[] Bodies { get; }

        public int BodyCount => Bodies.Length;

        /// <summary>
        /// In camera space; all zero when the sensor found no floor.
        /// </summary>
        public Plane Floor { get; set; }

        /// <summary>
        /// A deep copy: bodies and their joint arrays are copied too.
        /// </summary>
        public K2SkeletonFrame Clone()
        {
            var result = new K2SkeletonFrame(BodyCount) { Floor = Floor };
            for (var i = 0; i < BodyCount; i++)
            {
                var body = Bodies[i];
                if (body == null)
                    continue;
                var copy = new K2SkeletonBody
                {
                    TrackingId = body.TrackingId,
                    LeftHandState = body.LeftHandState,
                    LeftHandConfidence = body.LeftHandConfidence,
                    RightHandState = body.RightHandState,
                    RightHandConfidence = body.RightHandConfidence,
                };
                body.JointTrackingStatuses.CopyTo(copy.JointTrackingStatuses, 0);
                body.JointGlobalPositions.CopyTo(copy.JointGlobalPositions, 0);
                body.JointGlobalRotations.CopyTo(copy.JointGlobalRotations, 0);
                body.JointDepthMapPositions.CopyTo(copy.JointDepthMapPositions, 0);
                result.Bodies[i] = copy;
            }
            return result;
        }
    }

    /// <summary>
    /// One tracked body: per joint, indexed by the Kinect v2 joint number, its status, camera-space
    /// position (metres), rotation and depth-image position (pixels).
    /// </summary>
    public sealed class K2SkeletonBody
    {
        public const int JointCount = 25;

        public ulong TrackingId { get; set; }

        /// <summary>
        /// The hands as the Kinect v2 SDK reports them (cymeRo.KinectSdkLegacy passes them on).
        /// </summary>
        public Microsoft.Kinect.HandState LeftHandState { get; set; }

        public Microsoft.Kinect.TrackingConfidence LeftHandConfidence { get; set; }

        public Microsoft.Kinect.HandState RightHandState { get; set; }

        public Microsoft.Kinect.TrackingConfidence RightHandConfidence { get; set; }

        public TrackingStatus[] JointTrackingStatuses { get; } = new TrackingStatus[JointCount];

        public Vector3d[] JointGlobalPositions { get; } = new Vector3d[JointCount];

        public Quaternion[] JointGlobalRotations { get; } = new Quaternion[JointCount];

        public Vector2d[] JointDepthMapPositions { get; } = new Vector2d[JointCount];
    }
}
