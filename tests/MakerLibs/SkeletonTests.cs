using System.IO;
using System.Linq;
using Xunit;
using zalleLixMath;
using zalleLixSkeletonModels;
using zalleLixSkeletonModels.Kinect2;

namespace cymeRo.Tests.MakerLibs
{
    public class SkeletonTests
    {
        /// <summary>
        /// A person standing upright, arms stretched sideways (T-pose) or hanging down.
        /// </summary>
        private static K2SkeletonBody Body(ulong id, bool tPose)
        {
            var body = new K2SkeletonBody { TrackingId = id };
            var p = body.JointGlobalPositions;
            p[3] = new Vector3d(0, 1.6, 2);    // head
            p[2] = new Vector3d(0, 1.45, 2);   // neck
            p[20] = new Vector3d(0, 1.4, 2);   // spine shoulder
            p[1] = new Vector3d(0, 1.15, 2);   // spine mid
            p[0] = new Vector3d(0, 0.9, 2);    // spine base
            p[12] = new Vector3d(-0.1, 0.9, 2); p[13] = new Vector3d(-0.1, 0.5, 2); p[14] = new Vector3d(-0.1, 0.08, 2);
            p[16] = new Vector3d(0.1, 0.9, 2); p[17] = new Vector3d(0.1, 0.5, 2); p[18] = new Vector3d(0.1, 0.08, 2);
            p[4] = new Vector3d(-0.2, 1.4, 2); p[8] = new Vector3d(0.2, 1.4, 2);
            p[5] = tPose ? new Vector3d(-0.5, 1.42, 2) : new Vector3d(-0.22, 1.1, 2);
            p[6] = tPose ? new Vector3d(-0.75, 1.4, 2) : new Vector3d(-0.22, 0.85, 2);
            p[9] = tPose ? new Vector3d(0.5, 1.38, 2) : new Vector3d(0.22, 1.1, 2);
            p[10] = tPose ? new Vector3d(0.75, 1.4, 2) : new Vector3d(0.22, 0.85, 2);
            for (var j = 0; j < K2SkeletonBody.JointCount; j++)
            {
                body.JointTrackingStatuses[j] = TrackingStatus.Tracked;
                body.JointGlobalRotations[j] = new Quaternion(1, 0, 0.5 * j, 0);
                body.JointDepthMapPositions[j] = new Vector2d(10 * j, 20 + j);
            }
            return body;
        }

        [Fact]
        public void TrackingCalcMeasuresHeightAndTPose()
        {
            var frame = new K2SkeletonFrame(3);
            frame.Bodies[0] = Body(7, true);
            frame.Bodies[1] = Body(8, false);
            frame.Bodies[2] = Body(9, true);
            frame.Bodies[2].JointTrackingStatuses[3] = TrackingStatus.Guessed;
            frame.Bodies[2].JointTrackingStatuses[9] = TrackingStatus.NotTracked;

            var heights = K2TrackingCalc.GetActorHeights(frame).ToList();
            var tPoses = K2TrackingCalc.GetActorsTPoseData(frame).ToList();

            Assert.Equal(new ulong[] { 7, 8, 9 }, heights.Select(h => h.TrackingId));
            Assert.Equal(1.7, heights[0].ActorHeight.Value, 9);
            Assert.Null(heights[2].ActorHeight);
            Assert.Equal(new[] { true, false, false }, tPoses.Select(t => t.IsTPoseCandidate));
            Assert.InRange(tPoses[0].TPoseMismatch, 0, 0.1);
            Assert.InRange(tPoses[1].TPoseMismatch, 1.3, 1.8);
        }

        [Fact]
        public void SkeletonFrameRoundTrip()
        {
            var frame = new K2SkeletonFrame(2) { Floor = new Plane(0, 0.97, -0.26, 1.25) };
            frame.Bodies[0] = Body(7, true);
            frame.Bodies[1] = Body(ulong.MaxValue, false);
            frame.Bodies[1].JointTrackingStatuses[4] = TrackingStatus.Guessed;
            var writer = new SkeletonBinaryWriter(SkeletonModel.Kinect2);
            var buffer = new byte[3 + writer.MaxDataSizeInBytes];

            writer.Write(frame);
            var length = writer.Flush(buffer, 3);
            var read = new SkeletonBinaryReader(SkeletonModel.Kinect2).ReadK2SkeletonFrame(buffer, 3, length);

            Assert.Equal(0, writer.Flush(buffer, 0));
            Assert.Equal(2, read.BodyCount);
            Assert.Equal(1.25, read.Floor.D, 6);
            for (var b = 0; b < 2; b++)
            {
                Assert.Equal(frame.Bodies[b].TrackingId, read.Bodies[b].TrackingId);
                Assert.Equal(frame.Bodies[b].JointTrackingStatuses, read.Bodies[b].JointTrackingStatuses);
                Assert.Equal(frame.Bodies[b].JointGlobalPositions.Select(v => (float)v.Y), read.Bodies[b].JointGlobalPositions.Select(v => (float)v.Y));
                Assert.Equal(frame.Bodies[b].JointGlobalRotations.Select(q => (float)q.Y), read.Bodies[b].JointGlobalRotations.Select(q => (float)q.Y));
                Assert.Equal(frame.Bodies[b].JointDepthMapPositions.Select(v => v.X), read.Bodies[b].JointDepthMapPositions.Select(v => v.X));
            }
            Assert.Empty(new SkeletonBinaryReader(SkeletonModel.Kinect2).ReadK2SkeletonFrame(buffer, 0, 0).Bodies);
        }

        [Fact]
        public void CloneIsDeep()
        {
            var frame = new K2SkeletonFrame(1);
            frame.Bodies[0] = Body(7, true);
            var clone = frame.Clone();
            frame.Bodies[0].JointGlobalPositions[3].Y = 0;
            Assert.Equal(1.6, clone.Bodies[0].JointGlobalPositions[3].Y);
        }

        [Fact]
        public void ActorDataRoundTrip()
        {
            var take = new TakeData(5, 16);
            take.AddTPose(new ActorTPoseData(7, true, 0.05, 9));
            var heights = new[] { new ActorHeightData(7, 1.83, 120), new ActorHeightData(8, null, 0) };
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            foreach (var h in heights)
                writer.Write(h);
            writer.Write(take);

            var reader = new BinaryReader(new MemoryStream(stream.ToArray()));
            Assert.Equal(heights, new[] { reader.ReadActorHeightData(), reader.ReadActorHeightData() });
            var read = reader.ReadTakeData();
            Assert.True(read.IsFrameIn(5) && read.IsFrameIn(15) && !read.IsFrameIn(16) && !read.IsFrameIn(4));
            var tPose = Assert.Single(read.TPoses);
            Assert.Equal((7ul, true, 0.05, 9), (tPose.TrackingId, tPose.IsTPoseCandidate, tPose.TPoseMismatch, tPose.FrameIndex));
        }
    }
}
