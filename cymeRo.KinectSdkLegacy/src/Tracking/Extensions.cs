/*
 * Converts Kinect SDK types into the program's math and skeleton types. Positions, orientations
 * and the floor plane all get the same frame change: X and Z are negated and Y and W are kept,
 * which is a 180-degree turn about the vertical axis. Depth-map points are flipped horizontally
 * against the depth frame width. Tracking states map onto TrackingStatus. Joint types double as
 * array indices and look up their children in K2BodyModel.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using zalleLixMath;
using zalleLixSkeletonModels;
using Joint = Microsoft.Kinect.Joint;
using JointOrientation = Microsoft.Kinect.JointOrientation;
using JointType = Microsoft.Kinect.JointType;
using TrackingState = Microsoft.Kinect.TrackingState;
using Vector4 = Microsoft.Kinect.Vector4;

namespace cymeRo.Kinect2.Tracking
{
    public static class Extensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int ToJointIndex(this JointType jointType)
        {
            // The enum's numeric value serves directly as the index into per-joint arrays and into
            // K2BodyModel's child table.
            return (int)jointType;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IEnumerable<JointType> Children(this JointType jointType)
        {
            return K2BodyModel.GetChildJointTypes(jointType);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ToVector3d(this Microsoft.Kinect.CameraSpacePoint point, out zalleLixMath.Vector3d result)
        {
            // Negating X and Z turns the point 180 degrees about Y. Rotations and planes below use
            // the same change so that they stay consistent with positions.
            result.X = -point.X;
            result.Y = point.Y;
            result.Z = -point.Z;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ToVector2d(this Microsoft.Kinect.DepthSpacePoint point, int depthFrameWidth, out zalleLixMath.Vector2d result)
        {
            // Mirrors horizontally. With width 512, X=0 becomes 511 and X=511 becomes 0.
            result.X = depthFrameWidth - 1 - point.X;
            result.Y = point.Y;
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ToQuaternion(this Vector4 orientation, out zalleLixMath.Quaternion result)
        {
            // Negating the quaternion's X and Z parts applies the same 180-degree turn about Y
            // used for positions.
            result.X = -orientation.X;
            result.Y = orientation.Y;
            result.Z = -orientation.Z;
            result.W = orientation.W;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TrackingStatus ToJointStatus(this TrackingState trackingState)
        {
            switch (trackingState)
            {
                case TrackingState.Tracked:
                    return TrackingStatus.Tracked;
                case TrackingState.NotTracked:
                    return TrackingStatus.NotTracked;
                case TrackingState.Inferred:
                    // Inferred joints are reported as Guessed.
                    return TrackingStatus.Guessed;
                default:
                    // Any state beyond the three handled above throws.
                    throw new System.NotSupportedException();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TrackingStatus ToJointStatus(this Joint joint)
        {
            return ToJointStatus(joint.TrackingState);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ToJointPosition(this Joint joint, out zalleLixMath.Vector3d result)
        {
            ToVector3d(joint.Position, out result);
        }

        public static void ToJointRotation(this JointOrientation jointOrientation,
            ref zalleLixMath.Quaternion defaultRotation,
            out zalleLixMath.Quaternion result)
        {
            Vector4 q = jointOrientation.Orientation;
            // An all-zero quaternion is treated as having no orientation, and the caller's default
            // rotation is used instead of it.
            if (q.X == 0 && q.Y == 0 && q.Z == 0 && q.W == 0)
                result = defaultRotation;
            else
                ToQuaternion(q, out result);
        }

        public static zalleLixMath.Plane ToPlane(this Vector4 floor)
        {
            // The plane normal gets the same X/Z negation as positions, while the distance W is
            // unchanged.
            return new Plane(-floor.X, floor.Y, -floor.Z, floor.W);
        }
    }
}
