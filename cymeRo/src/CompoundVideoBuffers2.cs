/*
 * Holds per-channel frame buffers for one compound frame: primary and optional secondary video
 * channels, plus body, depth and color-planar groups. ProcessFrame fills every buffer from an
 * actor data provider, either swapping storage when the device reports ready or letting the device
 * write into the target. WriteReport then emits the filled groups as one frame, one data section
 * per group present, in a fixed order. Refresh resets all buffers and also runs at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using zalleLixDepthSensorCalibration;
using cytaRia.Imaging;
using cymeRo.Base.VideoSource;
using cymeRo.Core;

internal sealed class CompoundVideoBuffers2 : IRefreshable2
{
    private readonly FrameBuffer[] primary;
    private readonly FrameBuffer[] secondary;
    private readonly FrameBuffer[] colorPlanar;
    private readonly FrameBuffer[] body;
    private readonly FrameBuffer depth;

    private CompoundVideoBuffers2(CompoundVideoMode mode, IEnumerable<int> skeletonSegments, int depthSegments,
        IEnumerable<int> colorPlanarSegments)
    {
        // Each primary buffer gets twice its channel descriptor's data size.
        primary = FrameBuffer.CreateArray(mode.Select(m => m.PrimaryChannelDescriptor.DataSizeInBytes * 2));
        if (mode.HasSecondaryChannel)
            secondary = FrameBuffer.CreateArray(mode.Select(m => m.SecondaryChannelDescriptor.DataSizeInBytes * 2));
        else
            secondary = new FrameBuffer[0];
        body = FrameBuffer.CreateArray(skeletonSegments);
        // Stays null when no skeleton codecs are given, and WriteReport and Refresh test for that.
        if (colorPlanarSegments != null)
            colorPlanar = FrameBuffer.CreateArray(colorPlanarSegments);
        // A null sound codec yields 0 here, so no depth buffer exists and depth steps are skipped.
        if (depthSegments > 0)
            depth = new FrameBuffer(0, depthSegments);
        Refresh();
    }

    /// <summary>
    /// Buffers sized for what the codecs write: the gyro codec's buffer size, the sound codec's
    /// buffer and the skeleton model's largest frame.
    /// </summary>
    public CompoundVideoBuffers2(CompoundVideoMode mode, GyroQuaternionCodec[] gyroCodecs, UncompressedSoundCodec soundCodec, SkeletonCodec[] skeletonCodecs)
        : this(mode, gyroCodecs.Select(c => c.GetSource().GetBufferSize()), soundCodec?.GetAudioStream().GetMaxHeight() ?? 0,
            skeletonCodecs?.Select(c => zalleLixSkeletonModels.SkeletonBinaryWriter.GetMaxDataSizeInBytes(c.GetSource().GetSkeletonModel())))
    {
    }

    private bool HasSecondary =>
        secondary != null
        && secondary.Length != 0;

    public void ProcessFrame(IActorDataProvider source, IDeviceSession[] primaryProcessors, IDeviceSession[] secondaryProcessors,
        GyroQuaternionCodec[] gyroCodecs, UncompressedSoundCodec soundCodec, SkeletonCodec[] skeletonCodecs)
    {
        // Indices below primary.Length are primary channels and the rest are secondary; with 2
        // primary buffers and 1 secondary processor, index 2 maps to secondary slot 0.
        // secondaryProcessors must be null or match the secondary buffers.
        Parallel.For(0, primary.Length + (secondaryProcessors == null ? 0 : secondaryProcessors.Length), index =>
        {
            int secondaryIndex = index - primary.Length;
            if (secondaryIndex >= 0)
            {
                CopyFrame(source.GetTPoseData()[secondaryIndex], secondary[secondaryIndex], secondaryProcessors[secondaryIndex]);
                return;
            }
            CopyFrame(source.GetHeightData()[index], primary[index], primaryProcessors[index]);
        });
        // Body, depth and color-planar buffers are filled one after another, after the parallel
        // loop ends.
        for (int n = 0; n < body.Length; n++)
            CopyFrame(source.GetTakes()[n], body[n], gyroCodecs[n]);

        if (depth != null)
            CopyFrame(source.GetFirstTake(), depth, soundCodec);

        if (colorPlanar != null)
            for (int n = 0; n < colorPlanar.Length; n++)
                CopyFrame(source.GetSkeletonTakes()[n], colorPlanar[n], skeletonCodecs[n]);
    }

    /// <summary>
    /// When the device is ready the two data arrays trade places, with no copying, so source ends
    /// up holding target's old array. Otherwise the device writes into target's array and its
    /// return value becomes the valid length.
    /// </summary>
    public void CopyFrame(FrameBuffer source, FrameBuffer target, ISensorDevice device)
    {
        target.SetTimestamp(source.GetTimestamp());
        if (device.IsSensorReady())
        {
            target.SetValidLength(source.GetValidLength());
            FrameBuffer.SwapData(source, target);
            return;
        }
        target.SetValidLength(device.ReadFrameData(source.GetData(), source.GetValidLength(), target.GetData()));
    }

    public void Refresh()
    {
        Array.ForEach(primary, b => b.Reset());
        Array.ForEach(secondary, b => b.Reset());
        Array.ForEach(body, b => b.Reset());
        if (depth != null)
            depth.Reset();
        if (colorPlanar != null && CollectionHelpers.ArrayHasItems(colorPlanar))
            Array.ForEach(colorPlanar, b => b.Reset());
    }

    /// <summary>
    /// Section indices count up only for groups present, so with no secondary and no body groups
    /// the depth section is index 1. The result is whatever EndFrame returns.
    /// </summary>
    public int WriteReport(FrameStreamWriter writer)
    {
        writer.BeginFrame();
        int index = 0;
        writer.BeginFrameData(index++);
        Array.ForEach(primary, b => WriteBuffer(b, writer));
        writer.EndFrameData();
        if (HasSecondary)
        {
            writer.BeginFrameData(index++);
            Array.ForEach(secondary, b => WriteBuffer(b, writer));
            writer.EndFrameData();
        }
        if (CollectionHelpers.ArrayHasItems(body))
        {
            writer.BeginFrameData(index++);
            Array.ForEach(body, b => WriteBuffer(b, writer));
            writer.EndFrameData();
        }
        if (depth != null)
        {
            writer.BeginFrameData(index++);
            WriteBuffer(depth, writer);
            writer.EndFrameData();
        }
        if (colorPlanar != null && CollectionHelpers.ArrayHasItems(colorPlanar))
        {
            writer.BeginFrameData(index++);
            Array.ForEach(colorPlanar, b => WriteBuffer(b, writer));
            writer.EndFrameData();
        }
        return writer.EndFrame();
    }

    private void WriteBuffer(FrameBuffer buffer, FrameStreamWriter writer)
    {
        writer.WriteFrameBytes(buffer.GetIndex(), buffer.GetData(), 0, buffer.GetValidLength());
        // A negative timestamp means no duration is recorded for that buffer.
        if (buffer.GetTimestamp() >= TimeSpan.Zero)
            writer.RecordFrameDuration(buffer.GetIndex(), buffer.GetTimestamp());
    }
}
