// Stand-in: replaces BinaryFormatExtensions of the maker's zalleLixSkeletonModels library, which no part holds. Written from its callers.
using System.IO;

namespace zalleLixSkeletonModels
{
    /// <summary>
    /// Binary form of the actor data stored in recordings. A missing height is written as NaN.
    /// </summary>
    public static class BinaryFormatExtensions
    {
        public static void Write(this BinaryWriter writer, ActorHeightData value)
        {
            writer.Write(value.TrackingId);
            writer.Write(value.ActorHeight ?? double.NaN);
            writer.Write(value.FramesUsedForCalculation);
        }

        public static ActorHeightData ReadActorHeightData(this BinaryReader reader)
        {
            var trackingId = reader.ReadUInt64();
            var height = reader.ReadDouble();
            return new ActorHeightData(trackingId, double.IsNaN(height) ? default(double?) : height, reader.ReadInt32());
        }

        public static void Write(this BinaryWriter writer, TakeData value)
        {
            writer.Write(value.FirstFrame);
            writer.Write(value.EndFrame);
            writer.Write(value.TPoses.Count);
            foreach (var tPose in value.TPoses)
            {
                writer.Write(tPose.TrackingId);
                writer.Write(tPose.IsTPoseCandidate);
                writer.Write(tPose.TPoseMismatch);
                writer.Write(tPose.FrameIndex);
            }
        }

        public static TakeData ReadTakeData(this BinaryReader reader)
        {
            var result = new TakeData(reader.ReadInt32(), reader.ReadInt32());
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
                result.AddTPose(new ActorTPoseData(reader.ReadUInt64(), reader.ReadBoolean(), reader.ReadDouble(), reader.ReadInt32()));
            return result;
        }
    }
}
