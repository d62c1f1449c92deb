// Stand-in for the OpenNI 1.x .NET wrapper's generators, map modes and capabilities: only the members cymeRo.Xtion calls.
// The depth generator of the simulated Xtion generates its frames: a depth gradient from 0.5 m to 3 m that moves
// across the image, one frame per frame period of the output mode. The simulated device has no image node, so an
// image generator is never created; its members are here for the part's code to compile.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace OpenNI
{
    public abstract class ProductionNode
    {
    }

    public abstract class MapGenerator : ProductionNode
    {
        private GCHandle handle;
        private long frameNumber;
        private DateTime nextFrameTime;

        protected MapGenerator()
        {
            MapOutputMode = new MapOutputMode { XRes = 640, YRes = 480, FPS = 30 };
            AntiFlickerCapability = new AntiFlickerCapability();
            AlternativeViewpointCapability = new AlternativeViewpointCapability();
        }

        public MapOutputMode MapOutputMode { get; set; }

        public abstract int BytesPerPixel { get; }

        /// <summary>
        /// Microseconds since generating started.
        /// </summary>
        public long Timestamp { get; private set; }

        public AntiFlickerCapability AntiFlickerCapability { get; private set; }

        public AlternativeViewpointCapability AlternativeViewpointCapability { get; private set; }

        protected IntPtr MapPtr
        {
            get { return this.handle.IsAllocated ? this.handle.AddrOfPinnedObject() : IntPtr.Zero; }
        }

        public void StartGenerating()
        {
            this.frameNumber = 0;
            this.nextFrameTime = DateTime.UtcNow;
        }

        public void StopGenerating()
        {
        }

        internal void WaitForNextFrame()
        {
            MapOutputMode mode = MapOutputMode;
            TimeSpan wait = this.nextFrameTime - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
                Thread.Sleep(wait);
            this.nextFrameTime += TimeSpan.FromSeconds(1.0 / mode.FPS);

            var map = new ushort[mode.XRes * mode.YRes];
            Fill(map, mode.XRes, mode.YRes, this.frameNumber);
            if (this.handle.IsAllocated)
                this.handle.Free();
            this.handle = GCHandle.Alloc(map, GCHandleType.Pinned);

            Timestamp = this.frameNumber * 1000000 / mode.FPS;
            this.frameNumber++;
        }

        protected abstract void Fill(ushort[] map, int width, int height, long frameNumber);
    }

    public class DepthGenerator : MapGenerator
    {
        public override int BytesPerPixel { get { return 2; } }

        public IntPtr DepthMapPtr { get { return MapPtr; } }

        /// <summary>
        /// The Xtion's depth camera: 58 by 45 degrees.
        /// </summary>
        public FieldOfView FieldOfView
        {
            get { return new FieldOfView { HorizontalAngle = 58 * Math.PI / 180, VerticalAngle = 45 * Math.PI / 180 }; }
        }

        protected override void Fill(ushort[] map, int width, int height, long frameNumber)
        {
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    map[y * width + x] = (ushort)(500 + (x * 2500L / width + frameNumber * 20) % 2500);
        }
    }

    public class ImageGenerator : MapGenerator
    {
        public override int BytesPerPixel { get { return 3; } }

        public PixelFormat PixelFormat { get; set; }

        public IntPtr ImageMapPtr { get { return MapPtr; } }

        protected override void Fill(ushort[] map, int width, int height, long frameNumber)
        {
        }
    }

    public struct MapOutputMode
    {
        public int XRes { get; set; }
        public int YRes { get; set; }
        public int FPS { get; set; }
    }

    public struct FieldOfView
    {
        /// <summary>Radians.</summary>
        public double HorizontalAngle;
        /// <summary>Radians.</summary>
        public double VerticalAngle;
    }

    public enum PixelFormat
    {
        Rgb24 = 1,
    }

    public enum PowerLineFrequency
    {
        Off = 0,
        Frequency50Hertz = 50,
        Frequency60Hertz = 60,
    }

    public class AntiFlickerCapability
    {
        public PowerLineFrequency PowerLineFrequency { get; set; }
    }

    /// <summary>
    /// The depth-only device has no image node to take the viewpoint of.
    /// </summary>
    public class AlternativeViewpointCapability
    {
        public bool IsViewpointSupported(ProductionNode other)
        {
            return false;
        }

        public void SetViewpoint(ProductionNode other)
        {
        }

        public void ResetViewpoint()
        {
        }
    }
}
