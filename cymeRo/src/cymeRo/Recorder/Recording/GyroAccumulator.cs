/*
 * Snapshots the current rotation of every gyro source each time a video source reports a time
 * span, keeping one snapshot slot per video source. When a composite frame is assembled, the
 * snapshot nearest the frame's primary average time span goes to each source's writer, each
 * writer's buffered output is flushed into that frame's gyro item, and every slot is cleared.
 * Meanwhile each Listener appends its source's raw packets to the matching writer, and its lock
 * keeps those appends from overlapping rotation updates and flushes. Sources, writers and
 * listeners are paired by index.
 */
using System;
using System.Collections.Generic;
using zalleLixMath;
using cymeRo.Base.GyroSource;
using ellaZa.Codecs.Gyro;

namespace cymeRo.Recorder.Recording
{
    /// <summary>
    /// Collects gyro data on multiple source devices and writes them to files synchronically with video streams.
    /// </summary>
    internal sealed class GyroAccumulator
    {
        private readonly IList<IGyroSource> gyroSources;
        private readonly IList<GyroBinaryWriter> gyroWriters;

        /// <summary>
        /// One reusable slot per video source; HasValue tells whether the slot was filled since the
        /// last flush.
        /// </summary>
        private readonly GyroData[] gyroDataByVideoIndex;
        /// <summary>
        /// Listener i serves gyroSources[i] and gyroWriters[i], so the writer list needs at least
        /// as many entries as the source list.
        /// </summary>
        private readonly Listener[] listeners;

        public GyroAccumulator(IList<IGyroSource> gyroSources, IList<GyroBinaryWriter> gyroWriters, int videoSourcesCount)
        {
            this.gyroSources = gyroSources;
            this.gyroWriters = gyroWriters;

            this.gyroDataByVideoIndex = new GyroData[videoSourcesCount];
            for (int i = 0; i < gyroDataByVideoIndex.Length; i++)
            {
                gyroDataByVideoIndex[i] = new GyroData(gyroSources.Count);
            }

            // Each Listener subscribes in its constructor, so raw packets start reaching the
            // writers as soon as this object exists, until Dispose.
            this.listeners = new Listener[gyroSources.Count];
            for (int i = 0; i < gyroSources.Count; i++)
            {
                listeners[i] = new Listener(gyroSources[i], gyroWriters[i]);
            }
        }

        public void Dispose()
        {
            foreach (Listener l in listeners)
            {
                l.Dispose();
            }
        }

        /// <summary>
        /// Overwrites this video source's slot, so only the last call before a flush counts; each
        /// rotation keeps its own sensor timestamp apart from the video time span.
        /// </summary>
        public void CollectGyroData(int videoSourceIndex, TimeSpan timeSpan)
        {
            GyroData gyroData = gyroDataByVideoIndex[videoSourceIndex];
            for (int i = 0; i < gyroSources.Count; i++)
            {
                Quaternion rotation;
                TimeSpan rotationTimeStamp;
                gyroSources[i].GetCurrentRotationAndItsTimeStamp(out rotation, out rotationTimeStamp);
                gyroData.Rotations[i] = new RotationAndItsTimeStamp { Rotation = rotation, TimeStamp = rotationTimeStamp };
            }
            gyroData.TimeSpan = timeSpan;
            gyroData.HasValue = true;
        }

        /// <summary>
        /// The snapshot chosen here has the smallest absolute tick distance to the frame's time
        /// span.
        /// </summary>
        public void FlushToCompositeFrame(CompositeFrame frame)
        {
            TimeSpan frameTimeSpan = frame.PrimaryAverageTimeSpan;
            GyroData bestGd = null;
            for (int i = 0; i < gyroDataByVideoIndex.Length; i++)
            {
                GyroData gyroData = gyroDataByVideoIndex[i];
                if (gyroData.HasValue)
                {
                    if (bestGd == null)
                    {
                        bestGd = gyroData;
                    }
                    else
                    {
                        // Example: frame at 100 ms and snapshots at 95 ms and 103 ms give
                        // distances of 5 and 3 ms, so the 103 ms one wins; on a tie the strict
                        // comparison keeps the lower index.
                        TimeSpan delta = gyroData.TimeSpan - frameTimeSpan;
                        if (Math.Abs(delta.Ticks) < Math.Abs((bestGd.TimeSpan - frameTimeSpan).Ticks))
                        {
                            bestGd = gyroData;
                        }
                    }
                }
            }

            for (int i = 0; i < gyroSources.Count; i++)
            {
                RotationAndItsTimeStamp rt = bestGd.Rotations[i];
                // The rotation must reach the writer before the flush below so that it is included
                // in the flushed data.
                listeners[i].SetRotationAndItsTimeStamp(rt.Rotation, rt.TimeStamp);
                // The listener's FillGyroItem writes the writer's pending bytes into the frame's
                // buffer and returns how many it wrote.
                frame.FillGyroItem(i, listeners[i].FillGyroItem, bestGd.TimeSpan);
            }

            // Clearing every slot means the next frame only considers snapshots taken after this
            // flush.
            for (int i = 0; i < gyroDataByVideoIndex.Length; i++)
            {
                gyroDataByVideoIndex[i].HasValue = false;
            }
        }

        private struct RotationAndItsTimeStamp
        {
            public Quaternion Rotation;
            public TimeSpan TimeStamp;
        }

        private sealed class GyroData
        {
            public bool HasValue;
            public TimeSpan TimeSpan;
            public readonly RotationAndItsTimeStamp[] Rotations;

            public GyroData(int gyroSourcesCount)
            {
                this.Rotations = new RotationAndItsTimeStamp[gyroSourcesCount];
            }
        }

        private sealed class Listener
        {
            private readonly IGyroSource gyroSource;
            private readonly GyroBinaryWriter gyroWriter;
            private readonly object syncRoot = new object();

            public Listener(IGyroSource gyroSource, GyroBinaryWriter gyroWriter)
            {
                this.gyroSource = gyroSource;
                this.gyroWriter = gyroWriter;
                gyroSource.RawGyroDataPackageReceived += HandleRawGyroDataPackageReceived;
            }

            /// <summary>
            /// Unsubscribing under the lock keeps it from overlapping a packet append that is
            /// already running.
            /// </summary>
            public void Dispose()
            {
                lock (syncRoot)
                {
                    gyroSource.RawGyroDataPackageReceived -= HandleRawGyroDataPackageReceived;
                }
            }

            public void SetRotationAndItsTimeStamp(Quaternion rotation, TimeSpan timeStamp)
            {
                lock (syncRoot)
                {
                    gyroWriter.SetRotationAndItsTimeStamp(rotation, timeStamp);
                }
            }

            public int FillGyroItem(byte[] buffer)
            {
                lock (syncRoot)
                {
                    return gyroWriter.Flush(buffer, 0);
                }
            }

            private void HandleRawGyroDataPackageReceived(object src, RawGyroDataPackageEventArgs args)
            {
                lock (syncRoot)
                {
                    gyroWriter.AppendRawDataPacket(args.TimeStamp, args.Data, 0, args.DataLength);
                }
            }
        }
    }
}
