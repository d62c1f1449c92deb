// Stand-in: replaces K2TrackingCalc of the maker's zalleLixSkeletonModels library (namespace Kinect2), which no part holds. Written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using zalleLixMath;

namespace zalleLixSkeletonModels.Kinect2
{
    /// <summary>
    /// Per-frame measures of the bodies in a Kinect v2 skeleton frame.
    /// </summary>
    public static class K2TrackingCalc
    {
        // Kinect v2 joint numbers.
        private const int SpineBase = 0, SpineMid = 1, Neck = 2, Head = 3;
        private const int ShoulderLeft = 4, ElbowLeft = 5, WristLeft = 6;
        private const int ShoulderRight = 8, ElbowRight = 9, WristRight = 10;
        private const int HipLeft = 12, KneeLeft = 13, AnkleLeft = 14;
        private const int HipRight = 16, KneeRight = 17, AnkleRight = 18;
        private const int SpineShoulder = 20;

        /// <summary>
        /// Head joint to the top of the head, and ankle joint to the floor, in metres.
        /// </summary>
        private const double HeadTop = 0.1, AnkleHeight = 0.08;

        /// <summary>
        /// Largest mean arm-bone angle, in radians, still taken as a T-pose (20 degrees).
        /// </summary>
        private const double TPoseTolerance = 20 * Math.PI / 180;

        /// <summary>
        /// Height of each body: the bone lengths from the head down the spine and the mean of the
        /// tracked legs to the ankles, plus the head top and ankle height. Null when a spine joint
        /// or both legs are not tracked. Each result counts as one frame used, or none when null.
        /// </summary>
        public static IEnumerable<ActorHeightData> GetActorHeights(K2SkeletonFrame skeletonFrame)
        {
            return skeletonFrame.Bodies.Select(body =>
            {
                var height = GetHeight(body);
                return new ActorHeightData(body.TrackingId, height, height == null ? 0 : 1);
            }).ToList();
        }

        /// <summary>
        /// For each body, the mean angle between its four arm bones (shoulder to elbow, elbow to
        /// wrist) and the outward direction of the shoulder line. A body is a T-pose candidate when
        /// all six arm joints are tracked and that mean is within 20 degrees; untracked arms give a
        /// mismatch of pi. The frame index is left at -1 for the caller to set.
        /// </summary>
        public static IEnumerable<ActorTPoseData> GetActorsTPoseData(K2SkeletonFrame skeletonFrame)
        {
            return skeletonFrame.Bodies.Select(body =>
            {
                var mismatch = GetTPoseMismatch(body);
                return new ActorTPoseData(body.TrackingId, mismatch <= TPoseTolerance, mismatch, -1);
            }).ToList();
        }

        private static double? GetHeight(K2SkeletonBody body)
        {
            if (!AreTracked(body, Head, Neck, SpineShoulder, SpineMid, SpineBase))
                return null;
            var spine = Distance(body, Head, Neck) + Distance(body, Neck, SpineShoulder) + Distance(body, SpineShoulder, SpineMid) + Distance(body, SpineMid, SpineBase);

            var legs = new List<double>();
            if (AreTracked(body, HipLeft, KneeLeft, AnkleLeft))
                legs.Add(Distance(body, HipLeft, KneeLeft) + Distance(body, KneeLeft, AnkleLeft));
            if (AreTracked(body, HipRight, KneeRight, AnkleRight))
                legs.Add(Distance(body, HipRight, KneeRight) + Distance(body, KneeRight, AnkleRight));
            if (legs.Count == 0)
                return null;

            return HeadTop + spine + legs.Average() + AnkleHeight;
        }

        private static double GetTPoseMismatch(K2SkeletonBody body)
        {
            if (!AreTracked(body, ShoulderLeft, ElbowLeft, WristLeft, ShoulderRight, ElbowRight, WristRight))
                return Math.PI;
            var p = body.JointGlobalPositions;
            var outwardLeft = p[ShoulderLeft] - p[ShoulderRight];
            var outwardRight = -outwardLeft;
            return (Angle(p[ElbowLeft] - p[ShoulderLeft], outwardLeft)
                    + Angle(p[WristLeft] - p[ElbowLeft], outwardLeft)
                    + Angle(p[ElbowRight] - p[ShoulderRight], outwardRight)
                    + Angle(p[WristRight] - p[ElbowRight], outwardRight)) / 4;
        }

        private static bool AreTracked(K2SkeletonBody body, params int[] joints) =>
            joints.All(j => body.JointTrackingStatuses[j] == TrackingStatus.Tracked);

        private static double Distance(K2SkeletonBody body, int joint1, int joint2) =>
            (body.JointGlobalPositions[joint1] - body.JointGlobalPositions[joint2]).Length;

        private static double Angle(Vector3d a, Vector3d b)
        {
            var cos = (a.X * b.X + a.Y * b.Y + a.Z * b.Z) / (a.Length * b.Length);
            return double.IsNaN(cos) ? Math.PI : Math.Acos(Math.Max(-1, Math.Min(1, cos)));
        }
    }
}
