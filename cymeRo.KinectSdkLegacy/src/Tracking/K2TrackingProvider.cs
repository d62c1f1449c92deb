/*
 * Turns a Kinect body frame into a K2SkeletonFrame carrying the floor plane and one skeleton body
 * per tracked Kinect body. For each body, joint status, camera-space position and mirrored
 * depth-map position are written into arrays indexed by joint type. Rotations are then filled by
 * walking the joint tree from SpineBase, so a joint with no orientation inherits its parent's
 * resolved rotation. The sensor supplies the depth frame width and the coordinate mapper used for
 * depth-map positions.
 */
using zalleLixSkeletonModels;
using zalleLixSkeletonModels.Kinect2;
using System.Linq;
using zalleLixMath;
using Microsoft.Kinect;

namespace cymeRo.Kinect2.Tracking
{
    public static class K2TrackingProvider
    {
        /// <summary>
        /// Builds a frame with zero bodies, holding only the floor.
        /// </summary>
        public static K2SkeletonFrame CreateSkeletonFrame(Microsoft.Kinect.Vector4 floorClipPlane)
        {
            var skeletonFrame = new K2SkeletonFrame(0)
                {
                    Floor = floorClipPlane.ToPlane()
                };
            return skeletonFrame;
        }

        public static K2SkeletonFrame CreateSkeletonFrame(Microsoft.Kinect.Body[] bodies,
            Microsoft.Kinect.Vector4 floorClipPlane, Microsoft.Kinect.KinectSensor sensor)
        {
            // The count passed here equals the number of bodies the loop below writes, because
            // both use the same not-null-and-tracked test.
            var skeletonFrame = new K2SkeletonFrame(bodies.Count(b => b != null && b.IsTracked))
                {
                    Floor = floorClipPlane.ToPlane()
                };

            // Tracked bodies are packed from index 0, and skipped entries leave no gaps. For
            // example, with bodies [null, tracked, untracked, tracked], the tracked ones land at
            // slots 0 and 1.
            int skeletonBody = 0;
            foreach (var body in bodies)
                if (body != null && body.IsTracked)
                    skeletonFrame.Bodies[skeletonBody++] = CreateSkeletonBody(body, sensor);

            return skeletonFrame;
        }

        private static K2SkeletonBody CreateSkeletonBody(Microsoft.Kinect.Body body, KinectSensor sensor)
        {
            var skeletonBody = new K2SkeletonBody
            {
                TrackingId = body.TrackingId,
                LeftHandState = body.HandLeftState,
                LeftHandConfidence = body.HandLeftConfidence,
                RightHandState = body.HandRightState,
                RightHandConfidence = body.HandRightConfidence,
            };

            // Writes into the body's own arrays, using the joint index as the slot.
            ToJointStatusesAndPositions(body.Joints,
                skeletonBody.JointTrackingStatuses,
                skeletonBody.JointGlobalPositions,
                skeletonBody.JointDepthMapPositions,
                sensor);
            ToJointRotations(body.JointOrientations,
                skeletonBody.JointGlobalRotations);

            return skeletonBody;
        }

        private static void ToJointStatusesAndPositions(System.Collections.Generic.IReadOnlyDictionary<JointType, Microsoft.Kinect.Joint> joints,
            TrackingStatus[] statuses, Vector3d[] positions, Vector2d[] depthMapPositions, KinectSensor sensor)
        {
            // Read once per body, and used to mirror the X of every depth-map point.
            int width = sensor.DepthFrameSource.FrameDescription.Width;
            foreach (var joint in joints.Values)
            {
                int ji = joint.JointType.ToJointIndex();
                statuses[ji] = joint.ToJointStatus();
                joint.ToJointPosition(out positions[ji]);
                // Maps the raw camera-space position, not the mirrored one, and then flips the
                // result horizontally.
                sensor.CoordinateMapper.MapCameraPointToDepthSpace(joint.Position).ToVector2d(width, out depthMapPositions[ji]);
            }
        }

        private static void ToJointRotations(
            System.Collections.Generic.IReadOnlyDictionary<JointType, JointOrientation> jointOrientations,
            Quaternion[] rotations)
        {
            // The root falls back on identity when its orientation is missing or all zero.
            var defaultRot = Quaternion.Identity;
            ToJointRotationsRecursive(JointType.SpineBase, defaultRot, jointOrientations, rotations);
        }

        /// <summary>
        /// defaultRotation is passed by value, so each child starts from its parent's resolved
        /// rotation, not from a sibling's.
        /// </summary>
        private static void ToJointRotationsRecursive(JointType jointType, Quaternion defaultRotation,
            System.Collections.Generic.IReadOnlyDictionary<JointType, JointOrientation> jointOrientations, Quaternion[] rotations)
        {
            JointOrientation jointOrientation;
            if (jointOrientations.TryGetValue(jointType, out jointOrientation))
                jointOrientation.ToJointRotation(ref defaultRotation, out defaultRotation);

            rotations[jointType.ToJointIndex()] = defaultRotation;
            // Recursion stops at joints with empty child lists.
            foreach (var childJoint in jointType.Children())
                ToJointRotationsRecursive(childJoint, defaultRotation, jointOrientations, rotations);
        }
    }
}
