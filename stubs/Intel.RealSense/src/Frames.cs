// Stand-in for the Intel RealSense SDK 2 .NET wrapper's frames and processing blocks: only the members cymeRo.RealSense2 calls.
// Frames hold the data the simulated pipeline generated; the processing blocks are plain stand-ins: they offer
// the filter options but pass the frame through unchanged (as a new frame).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Intel.RealSense
{
    /// <summary>
    /// The native frame callback cymeRo.RealSense2's NativeApi declares; the stand-in never calls it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void frame_callback(IntPtr frame, IntPtr user);

    public class Frame : IDisposable
    {
        private GCHandle handle;

        internal Frame(byte[] data, ulong number, double timestamp)
        {
            handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            Number = number;
            Timestamp = timestamp;
        }

        public IntPtr Data => handle.AddrOfPinnedObject();

        public ulong Number { get; }

        /// <summary>Milliseconds.</summary>
        public double Timestamp { get; }

        public T As<T>() where T : Frame => (T)this;

        public Frame ApplyFilter(ProcessingBlock block)
        {
            var result = (Frame)MemberwiseClone();
            result.handle = GCHandle.Alloc(((byte[])handle.Target).Clone(), GCHandleType.Pinned);
            return result;
        }

        /// <summary>
        /// May be called more than once: the part disposes a frame and the frame set holding it.
        /// </summary>
        public void Dispose()
        {
            if (handle.IsAllocated)
            {
                handle.Free();
            }
        }
    }

    public class VideoFrame : Frame
    {
        internal VideoFrame(byte[] data, ulong number, double timestamp) : base(data, number, timestamp)
        {
        }
    }

    public class DepthFrame : VideoFrame
    {
        internal DepthFrame(byte[] data, ulong number, double timestamp) : base(data, number, timestamp)
        {
        }

        /// <summary>Metres per depth unit: the simulated device gives millimetres.</summary>
        public float GetUnits() => 0.001f;
    }

    public class FrameSet : IDisposable
    {
        private readonly IList<Frame> frames;

        internal FrameSet(IList<Frame> frames)
        {
            this.frames = frames;
        }

        public DepthFrame DepthFrame => frames.OfType<DepthFrame>().FirstOrDefault();

        public VideoFrame ColorFrame => frames.FirstOrDefault(f => !(f is DepthFrame)) as VideoFrame;

        public void Dispose()
        {
            foreach (Frame frame in frames)
            {
                frame.Dispose();
            }
        }
    }

    public class FramesReleaser : IDisposable
    {
        internal readonly List<IDisposable> Items = new List<IDisposable>();

        public void Dispose()
        {
            Items.ForEach(i => i.Dispose());
            Items.Clear();
        }
    }

    public static class FramesReleaserExtensions
    {
        public static T DisposeWith<T>(this T disposable, FramesReleaser releaser) where T : IDisposable
        {
            releaser.Items.Add(disposable);
            return disposable;
        }
    }

    public abstract class ProcessingBlock : IDisposable
    {
        private protected ProcessingBlock(params SimulatedOption[] options)
        {
            Options = new OptionsContainer(options);
        }

        public IOptionsContainer Options { get; }

        public void Dispose()
        {
        }
    }

    public class DisparityTransform : ProcessingBlock
    {
        public DisparityTransform(bool transform_to_disparity = true)
        {
        }
    }

    public class SpatialFilter : ProcessingBlock
    {
        public SpatialFilter() : base(
            new SimulatedOption(Option.FilterMagnitude, "Number of filter iterations", 1, 5, 1, 2),
            new SimulatedOption(Option.FilterSmoothAlpha, "Alpha factor of the exponential moving average", 0.25f, 1, 0.01f, 0.5f),
            new SimulatedOption(Option.FilterSmoothDelta, "Step size boundary for edge preservation", 1, 50, 1, 20))
        {
        }
    }

    public class TemporalFilter : ProcessingBlock
    {
        public TemporalFilter() : base(
            new SimulatedOption(Option.FilterSmoothAlpha, "Alpha factor of the exponential moving average", 0, 1, 0.01f, 0.4f),
            new SimulatedOption(Option.FilterSmoothDelta, "Step size boundary for edge preservation", 1, 100, 1, 20))
        {
        }
    }
}
