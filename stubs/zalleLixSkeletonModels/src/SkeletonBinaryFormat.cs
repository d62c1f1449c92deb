// Stand-in: replaces SkeletonBinaryWriter and SkeletonBinaryReader of the maker's zalleLixSkeletonModels library, which no part holds. Written from their callers.
using System;
using System.IO;
using zalleLixMath;
using zalleLixSkeletonModels.Kinect2;

namespace zalleLixSkeletonModels
{
    /// <summary>
    /// Writes one skeleton frame per recorded frame. Kinect v2 layout, little-endian: the body
    /// count (int32) and the floor plane (4 float32), then per body its tracking id (uint64) and
    /// per joint the status (byte), position (3 float32), rotation W, X, Y, Z (4 float32) and
    /// depth-map position (2 float32). Only the Kinect v2 model has data.
    /// </summary>
    public sealed class SkeletonBinaryWriter
    {
        private const int FrameHeaderSize = sizeof(int) + 4 * sizeof(float);
        private const int BodySize = sizeof(ulong) + K2SkeletonBody.JointCount * (1 + 9 * sizeof(float));
        private const int K2MaxActors = 6;

        private readonly SkeletonModel model;
        private readonly MemoryStream stream;
        private readonly BinaryWriter writer;

        public SkeletonBinaryWriter(SkeletonModel model)
        {
            this.model = model;
            stream = new MemoryStream(GetMaxDataSizeInBytes(model));
            writer = new BinaryWriter(stream);
        }

        public int MaxDataSizeInBytes => GetMaxDataSizeInBytes(model);

        public static int GetMaxPossibleActors(SkeletonModel model) => model == SkeletonModel.Kinect2 ? K2MaxActors : 0;

        public static int GetMaxDataSizeInBytes(SkeletonModel model) => model == SkeletonModel.Kinect2 ? FrameHeaderSize + K2MaxActors * BodySize : 0;

        /// <summary>
        /// Replaces the frame held for the next <see cref="Flush"/>. Bodies past the model's maximum
        /// are left out.
        /// </summary>
        public void Write(K2SkeletonFrame frame)
        {
            if (model != SkeletonModel.Kinect2)
                throw new NotSupportedException($"No skeleton data for model {model}.");
            stream.SetLength(0);
            var count = Math.Min(frame.BodyCount, K2MaxActors);
            writer.Write(count);
            writer.Write((float)frame.Floor.A);
            writer.Write((float)frame.Floor.B);
            writer.Write((float)frame.Floor.C);
            writer.Write((float)frame.Floor.D);
            for (var b = 0; b < count; b++)
            {
                var body = frame.Bodies[b];
                writer.Write(body.TrackingId);
                for (var j = 0; j < K2SkeletonBody.JointCount; j++)
                {
                    writer.Write((byte)body.JointTrackingStatuses[j]);
                    var p = body.JointGlobalPositions[j];
                    writer.Write((float)p.X);
                    writer.Write((float)p.Y);
                    writer.Write((float)p.Z);
                    var r = body.JointGlobalRotations[j];
                    writer.Write((float)r.W);
                    writer.Write((float)r.X);
                    writer.Write((float)r.Y);
                    writer.Write((float)r.Z);
                    var d = body.JointDepthMapPositions[j];
                    writer.Write((float)d.X);
                    writer.Write((float)d.Y);
                }
            }
            writer.Flush();
        }

        /// <summary>
        /// Copies the held frame into <paramref name="buffer"/> at <paramref name="offset"/> and
        /// returns its length; nothing is held afterwards, so a second flush gives 0.
        /// </summary>
        public int Flush(byte[] buffer, int offset)
        {
            var length = (int)stream.Length;
            Array.Copy(stream.GetBuffer(), 0, buffer, offset, length);
            stream.SetLength(0);
            return length;
        }
    }

    /// <summary>
    /// Reads the frames <see cref="SkeletonBinaryWriter"/> writes.
    /// </summary>
    public sealed class SkeletonBinaryReader
    {
        private readonly SkeletonModel model;

        public SkeletonBinaryReader(SkeletonModel model)
        {
            this.model = model;
        }

        /// <summary>
        /// No bytes give a frame without bodies.
        /// </summary>
        public K2SkeletonFrame ReadK2SkeletonFrame(byte[] data, int offset, int count)
        {
            if (model != SkeletonModel.Kinect2)
                throw new NotSupportedException($"No skeleton data for model {model}.");
            if (count == 0)
                return new K2SkeletonFrame(0);
            using (var reader = new BinaryReader(new MemoryStream(data, offset, count)))
            {
                var frame = new K2SkeletonFrame(reader.ReadInt32())
                {
                    Floor = new Plane(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle())
                };
                for (var b = 0; b < frame.BodyCount; b++)
                {
                    var body = new K2SkeletonBody { TrackingId = reader.ReadUInt64() };
                    for (var j = 0; j < K2SkeletonBody.JointCount; j++)
                    {
                        body.JointTrackingStatuses[j] = (TrackingStatus)reader.ReadByte();
                        body.JointGlobalPositions[j] = new Vector3d(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        body.JointGlobalRotations[j] = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        body.JointDepthMapPositions[j] = new Vector2d(reader.ReadSingle(), reader.ReadSingle());
                    }
                    frame.Bodies[b] = body;
                }
                return frame;
            }
        }
    }
}
