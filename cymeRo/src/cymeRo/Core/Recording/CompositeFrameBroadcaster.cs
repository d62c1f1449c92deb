/*
 * Sends multi-sensor composite frames to an output stream by plugging a nested frame consumer into
 * the shared consumer base. At construction the consumer walks the sensors by position alongside
 * their rotations and tracking states to build one channel layout, which an asynchronous frame
 * writer over the stream then uses. Frames are created sized from the writer's state, filled by
 * copying actor data into the buffer sink, and handed to the writer when processed. Actor heights
 * and T-pose data are registered into per-consumer estimators.
 */
using zalleLixDepthSensorCalibration;
using cytaRia;
using cymeRo.Base.Tracking;
using cymeRo.Base.VideoSource;
using zalleLixSkeletonModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace cymeRo.Core.Recording
{
    internal sealed class CompositeFrameBroadcaster : CompositeFrameConsumerBase<CompositeFrame>
    {
        /// <summary>
        /// The consumer is built inside the base call, so the layout is computed and the writer
        /// opened before the base class handles any frame.
        /// </summary>
        public CompositeFrameBroadcaster(Stream outputStream, CompoundVideoMode compoundVideoMode, IEnumerable<IVideoSource> srcs,
            IEnumerable<VideoRotation> rotations, IEnumerable<TrackingState> trackingStates, int framesPerBroadcastPacket, double fps,
            IBufferSink bufferSink, IPEndPoint ipEndPoint)
            : base(compoundVideoMode, new FrameConsumer(outputStream, compoundVideoMode, srcs, rotations, trackingStates, framesPerBroadcastPacket, fps, bufferSink, ipEndPoint), 100)
        {
        }

        /// <summary>
        /// Does the per-frame work for the broadcaster: it owns the writer, which Dispose releases,
        /// and keeps the sink used when capturing.
        /// </summary>
        private sealed class FrameConsumer : CompositeFrameConsumerBase<CompositeFrame>.IFrameConsumerHost
        {
            /// <summary>
            /// The same sink whose height caps depth points in the layout also receives captured
            /// frame data.
            /// </summary>
            private readonly IBufferSink bufferSink;
            private readonly AsyncFrameWriter impl;
            private readonly ActorHeightsEstimate bodyHeights = new ActorHeightsEstimate();
            private readonly ActorTPoseAndTakesDetector bodyTakes = new ActorTPoseAndTakesDetector();

            public FrameConsumer(Stream outputStream, CompoundVideoMode compoundVideoMode, IEnumerable<IVideoSource> srcs, 
                IEnumerable<VideoRotation> rotations, IEnumerable<TrackingState> trackingStates, int framesPerBroadcastPacket, double fps, IBufferSink bufferSink,
                IPEndPoint ipEndPoint)
            {
                this.bufferSink = bufferSink;

                // The layout must exist before the writer, because the writer is created with it
                // and CreateFrame later reads it back through impl.State.
                var layout = CreateBroadcastLayout(compoundVideoMode, srcs, rotations, trackingStates, framesPerBroadcastPacket, fps, bufferSink, ipEndPoint);
                impl = new AsyncFrameWriter(outputStream, layout);
            }

            /// <summary>
            /// Sizes a frame from the layout's sensor count, maximum depth points and maximum
            /// skeleton size, so each frame can hold the largest data the layout allows.
            /// </summary>
            private static CompositeFrame ConvertFromLayout(ChannelSettings layout)
            {
                return new CompositeFrame(layout.GetSensorCount(), layout.GetMaxDepthPoints(), layout.GetMaxSkeletonSize());
            }

            private static ChannelSettings CreateBroadcastLayout(CompoundVideoMode compoundVideoMode, IEnumerable<IVideoSource> srcs,
                IEnumerable<VideoRotation> rotations, IEnumerable<TrackingState> trackingStates, int framesPerBroadcastPacket, 
                double fps, IBufferSink bufferSink, IPEndPoint ipEndPoint)
            {
                // Every primary channel must be depth; any mode with a non-depth primary channel
                // is refused before a sensor is read.
                if (!compoundVideoMode.All(mode => mode.PrimaryChannelDescriptor.IsDepth))
                    throw new NotSupportedException();

                // Color overlays are built only if a secondary channel exists and at least one
                // mode's secondary is not depth; otherwise bcls stays null and SetOverlays
                // receives null.
                bool hasColor = compoundVideoMode.HasSecondaryChannel 
                    && compoundVideoMode.Any(mode => !mode.SecondaryChannelDescriptor.IsDepth);

                // The three sequences are matched by position, so rotations and trackingStates
                // need at least as many elements as srcs, or ElementAt throws.
                int numOfSensors = srcs.Count();
                CaptureConfiguration[] bdls = new CaptureConfiguration[numOfSensors];
                CalibrationState[] bcls = hasColor ? new CalibrationState[numOfSensors] : null;

                int skeletonDataSizeInBytes = 0; // summed over all sensors that provide skeleton data

                for (int i = 0; i < numOfSensors; ++i)
                {
                    IVideoSource vs = srcs.ElementAt(i);
                    VideoRotation rot = rotations.ElementAt(i);
                    TrackingState trackingState = trackingStates.ElementAt(i);

                    // Each call adds that sensor's maximum skeleton size to the total; two
                    // skeleton sources needing 400 and 600 bytes plus one plain sensor give 1000.
                    bdls[i] = CreateBroadcastLayout(vs, rot, trackingState, ref skeletonDataSizeInBytes);
                    if (hasColor)
                        bcls[i] = CreateBroadcastLayout(vs, rot);
                }

                var layout = new ChannelSettings();
                layout.SetSensorCount(numOfSensors);
                layout.SetFramesPerPacket(framesPerBroadcastPacket);
                layout.HasColor = hasColor;
                layout.FramesPerSecond = fps;
                // The sink height gives the maximum depth points and the summed skeleton byte size
                // the maximum skeleton size; ConvertFromLayout reads those same fields back.
                layout.SetMaxDepthPoints(bufferSink.GetHeight());
                layout.SetMaxSkeletonSize(skeletonDataSizeInBytes);
                layout.SetSubchannels(bdls);
                layout.SetOverlays(bcls);
                layout.SetEndpoint(ipEndPoint);

                return layout;
            }

            private static CaptureConfiguration CreateBroadcastLayout(IVideoSource vs, VideoRotation rot, TrackingState trackingState, ref int skeletonDataSize)
            {
                // The as cast yields null for sources without skeletons, so they add no bytes and
                // get a null skeleton model.
                cymeRo.Base.Tracking.ISkeletonSource ss = vs as cymeRo.Base.Tracking.ISkeletonSource;
                if (ss != null)
                    skeletonDataSize += SkeletonBinaryWriter.GetMaxDataSizeInBytes(ss.Model);

                // Every source must be a depth sensor; this cast throws InvalidCastException
                // otherwise.
                IDepthSensor ds = (IDepthSensor)vs;
                ChannelDescriptor desc = ds.CurrentMode.PrimaryChannelDescriptor;
                CaptureConfiguration layout = new CaptureConfiguration();

                layout.SetWidth(desc.Resolution.Width);
                layout.SetHeight(desc.Resolution.Height);
                layout.SetRotation(rot);

                layout.SetHorizontalFieldOfView(ds.GetHorizontalFieldOfViewInDegrees(desc));
                layout.SetVerticalFieldOfView(ds.GetVerticalFieldOfViewInDegrees(desc));
                layout.ModelName = ds.ModelName;
                // A tracking state with no reference plane yields the plane type's default value
                // instead of failing.
                layout.SetGroundPlane(trackingState.GetReferencePlane().GetValueOrDefault());
                layout.SetSkeletonModel(ss?.Model);

                layout.SetCalibration(ds.DepthToCameraSpaceTable);

                return layout;
            }

            /// <summary>
            /// Color overload: it reads the secondary channel descriptor instead of the primary and
            /// records the depth-to-color approximation rather than a depth-to-camera table.
            /// </summary>
            private static CalibrationState CreateBroadcastLayout(IVideoSource vs, VideoRotation rot)
            {
                IDepthSensor ds = (IDepthSensor)vs;
                ChannelDescriptor desc = ds.CurrentMode.SecondaryChannelDescriptor;
                CalibrationState layout = new CalibrationState();

                layout.SetWidth(desc.Resolution.Width);
                layout.SetHeight(desc.Resolution.Height);
                layout.SetRotation(rot);

                layout.SetHorizontalFieldOfView(ds.GetHorizontalFieldOfViewInDegrees(desc));
                layout.SetVerticalFieldOfView(ds.GetVerticalFieldOfViewInDegrees(desc));

                layout.SetApproximation(ds.DepthToColorApproximation);

                return layout;
            }

            /// <summary>
            /// No statistics are gathered for broadcasts, so callers get null.
            /// </summary>
            public RecordingStatisticsContainer Statistics => null;

            /// <summary>
            /// The index reported is the writer's current stream offset.
            /// </summary>
            public long ReadFrameIndex() => impl.GetStreamOffset();

            /// <summary>
            /// Each call makes a new frame sized from the writer's layout state.
            /// </summary>
            public CompositeFrame CreateFrame() => ConvertFromLayout(impl.State);

            public void Dispose()
            {
                impl.Dispose();
            }
            public void CaptureFrame(CompositeFrame frame, IActorDataProvider actorDataProvider)
            {
                // Capture only copies actor data into the buffer sink through the frame; the
                // writer is not involved until ProcessFrame.
                frame.CopyTo(actorDataProvider, bufferSink);
            }

            public int ProcessFrame(CompositeFrame frame)
            {
                // Passes the writer to the frame's DecomposeFrom and returns its int result
                // unchanged.
                return frame.DecomposeFrom(impl);
            }
            /// <summary>
            /// Nothing is timed here, so the chronometer is ignored.
            /// </summary>
            public void AttachChronometer(IChronometer chronometer)
            {
            }

            /// <summary>
            /// Nothing is flushed at finish; the writer is released in Dispose.
            /// </summary>
            public void Finish()
            {
            }

            public void SetActorHeights(int index, IEnumerable<ActorHeightData> heights)
            {
                // Heights are recorded under the given index in the per-consumer estimate.
                bodyHeights.RegisterHeightValues(index, heights);
            }

            public void SetActorTPose(int index, IEnumerable<ActorTPoseData> tPoses, int frameIndex)
            {
                // T-pose values are recorded with the frame index they belong to.
                bodyTakes.RegisterTPoseValues(index, tPoses, frameIndex);
            }
        }
    }
}
