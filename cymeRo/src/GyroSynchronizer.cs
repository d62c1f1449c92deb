/*
 * Captures gyro rotations at frame times and hands them to per-source frame writers.
 * StoreRotations copies every source's current rotation into a numbered slot. DispatchSamples
 * picks the filled slot whose timestamp is nearest the video buffers' average primary duration and
 * writes each of its samples as a header to that source's writer. It then has the video buffers
 * transform each channel frame by reading that writer, and marks all slots empty. Raw gyro
 * packages arrive meanwhile through source events and go to the same writers under a lock for each
 * sink.
 */
using System;
using System.Collections.Generic;
using zalleLixMath;
using cymeRo.Base.GyroSource;

internal sealed class GyroSynchronizer
{
    private readonly IList<IGyroSource> sources;
    private readonly IList<FrameWriter> writers;
    private readonly RotationBuffer[] buffers;
    private readonly GyroChannelSink[] sinks;

    /// <summary>
    /// Writers are matched to sources by index, so there must be at least as many writers as
    /// sources; bufferCount sets how many slots StoreRotations can address.
    /// </summary>
    public GyroSynchronizer(IList<IGyroSource> sources, IList<FrameWriter> writers, int bufferCount)
    {
        this.sources = sources;
        this.writers = writers;
        buffers = new RotationBuffer[bufferCount];
        for (int i = 0; i < buffers.Length; i++)
            buffers[i] = new RotationBuffer(sources.Count);
        sinks = new GyroChannelSink[sources.Count];
        for (int i = 0; i < sources.Count; i++)
            sinks[i] = new GyroChannelSink(sources[i], writers[i]);
    }

    public void UnsubscribeAll()
    {
        foreach (var sink in sinks)
            sink.Detach();
    }

    /// <summary>
    /// index must be below bufferCount; an existing slot is overwritten.
    /// </summary>
    public void StoreRotations(int index, TimeSpan timestamp)
    {
        var buffer = buffers[index];
        for (int i = 0; i < sources.Count; i++)
        {
            Quaternion rotation;
            TimeSpan rotationTime;
            sources[i].GetCurrentRotationAndItsTimeStamp(out rotation, out rotationTime);
            buffer.samples[i] = new RotationSample { Rotation = rotation, Timestamp = rotationTime };
        }
        buffer.timestamp = timestamp;
        buffer.hasData = true;
    }

    public void DispatchSamples(CompoundVideoBuffers videoBuffers)
    {
        TimeSpan target = videoBuffers.GetPrimaryAverageDuration();
        RotationBuffer best = null;
        for (int i = 0; i < buffers.Length; i++)
        {
            var buffer = buffers[i];
            if (!buffer.hasData)
                continue;
            // The comparison is strict, so on a tie the earlier slot stays: with a target of 100
            // ticks, slots at 90 and 110 are both 10 away and the first one wins.
            if (best != null
                && Math.Abs((buffer.timestamp - target).Ticks) >= Math.Abs((best.timestamp - target).Ticks))
                continue;
            best = buffer;
        }

        // Nothing is dispatched when no slot has data, as when StoreRotations was not called
        // since the last dispatch.
        if (best == null)
            return;
        for (int i = 0; i < sources.Count; i++)
        {
            var sample = best.samples[i];
            sinks[i].Push(sample.Rotation, sample.Timestamp);
            videoBuffers.TransformChannelFrame(i, sinks[i].Read, best.timestamp);
        }

        // All slots are cleared, not only the one used.
        for (int i = 0; i < buffers.Length; i++)
            buffers[i].hasData = false;
    }

    private sealed class RotationBuffer
    {
        public bool hasData;
        public TimeSpan timestamp;
        public readonly RotationSample[] samples;

        public RotationBuffer(int count)
        {
            samples = new RotationSample[count];
        }
    }

    private sealed class GyroChannelSink
    {
        private readonly IGyroSource source;
        private readonly FrameWriter writer;
        /// <summary>
        /// Serializes the event handler, which runs on the source's thread, with Push, Read and
        /// Detach.
        /// </summary>
        private readonly object sync = new object();

        public GyroChannelSink(IGyroSource source, FrameWriter writer)
        {
            this.source = source;
            this.writer = writer;
            source.RawGyroDataPackageReceived += OnRawGyroDataPackageReceived;
        }

        public void Detach()
        {
            lock (sync)
            {
                source.RawGyroDataPackageReceived -= OnRawGyroDataPackageReceived;
            }
        }

        public void Push(Quaternion rotation, TimeSpan timestamp)
        {
            lock (sync)
            {
                writer.WriteHeader(rotation, timestamp);
            }
        }

        public int Read(byte[] buffer)
        {
            lock (sync)
            {
                return writer.CopyTo(buffer, 0);
            }
        }

        private void OnRawGyroDataPackageReceived(object sender, RawGyroDataPackageEventArgs e)
        {
            lock (sync)
            {
                writer.TryWriteRecord(e.TimeStamp, e.Data, 0, e.DataLength);
            }
        }
    }

    private struct RotationSample
    {
        public Quaternion Rotation;
        public TimeSpan Timestamp;
    }
}
