using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using cymeRo.Base.VideoSource;
using cytaRia.Imaging;
using Xunit;

namespace cymeRo.Tests.Rendering
{
    public class PreviewPipelineTests
    {
        private sealed class CapturingSink : IBitmapSink
        {
            public byte[] Pixels;

            public void Submit(IBitmapInfoProvider bitmap) => bitmap.Subscribe(pixels => Pixels = (byte[])pixels.Clone());
        }

        /// <summary>
        /// Without a Direct3D 11 GPU the program hands on the CPU factory. Its pipeline (the format's handler and the
        /// CameraRenderer that CameraPipelineFactory joins; the WPF bitmap channel it draws into can't load under
        /// Mono) turns a Bayer RGGB mosaic and a YUYV frame (BT.601 red and white) into BGRX pixels.
        /// </summary>
        [Theory]
        [InlineData(VideoFormat.BayerRggb, 4, 2, new byte[] { 200, 100, 200, 100, 100, 50, 100, 50 }, new byte[] { 50, 100, 200, 255 }, new byte[] { 50, 100, 200, 255 })]
        [InlineData(VideoFormat.Yuyv, 4, 1, new byte[] { 81, 90, 81, 240, 235, 128, 235, 128 }, new byte[] { 0, 0, 255, 255 }, new byte[] { 255, 255, 255, 255 })]
        public void ChosenPreviewFactoryIsCpuOneAndRendersFrameToBgr(VideoFormat format, int width, int height, byte[] frame, byte[] firstHalf, byte[] secondHalf)
        {
            var factory = ChannelConfiguration.GetPipelineFactory();
            Assert.IsType<CameraPipelineFactory>(factory);
            var descriptor = new RenderChannelDescriptor(new ChannelDescriptor(format, new VideoResolution(width, height)), "model");
            Assert.True(factory.SupportsChannel(descriptor));
            Assert.False(factory.SupportsChannel(new RenderChannelDescriptor(new ChannelDescriptor(VideoFormat.Unknown, new VideoResolution(width, height)), "model")));

            var sink = new CapturingSink();
            var pipeline = VideoFormatHandler.ForFormat(format).CreatePipeline(descriptor.Channel, BitmapFormat.Unknown);
            using (var renderer = new CameraRenderer(null, pipeline, sink))
            {
                renderer.Render(frame, 0, frame.Length);
            }

            Assert.Equal(BitmapFormat.Bgr32, pipeline.GetFormat());
            for (int pixel = 0; pixel < width * height; pixel++)
            {
                Assert.Equal(pixel % width < width / 2 ? firstHalf : secondHalf, sink.Pixels.Skip(pixel * 4).Take(4).ToArray());
            }
        }

        [Fact]
        public void RenderThatWaitedForDisposeDoesNotRunOnTheDisposedPipeline()
        {
            var frame = new byte[] { 81, 90, 81, 240, 235, 128, 235, 128 };
            var sink = new CapturingSink();
            var channel = new ChannelDescriptor(VideoFormat.Yuyv, new VideoResolution(4, 1));
            var renderer = new CameraRenderer(null, VideoFormatHandler.ForFormat(VideoFormat.Yuyv).CreatePipeline(channel, BitmapFormat.Unknown), sink);
            var syncRoot = typeof(CameraRenderer).GetField("_syncRoot", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(renderer);
            Exception error = null;
            var render = new Thread(() =>
            {
                try { renderer.Render(frame, 0, frame.Length); }
                catch (Exception ex) { error = ex; }
            });

            // The frame arrives while Dispose holds the lock.
            lock (syncRoot)
            {
                render.Start();
                Thread.Sleep(200);
                renderer.Dispose();
            }
            render.Join();

            Assert.IsType<ObjectDisposedException>(error);
            Assert.Null(sink.Pixels);
        }
    }
}
