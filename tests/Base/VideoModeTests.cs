using System;
using System.Linq;
using cymeRo.Base.VideoSource;
using Xunit;

namespace cymeRo.Tests.Base
{
    public class VideoModeTests
    {
        static ChannelDescriptor Channel(VideoFormat format, int width, int height) => new ChannelDescriptor(format, new VideoResolution(width, height));

        [Fact]
        public void CompoundModesKeepOnlyModesEverySourceOffers()
        {
            // Named from the resources; the colour format is not in the name, so a BGR and a JPEG colour channel compound.
            var depthAndColor = new VideoMode(30, Channel(VideoFormat.Depth, 640, 480), Channel(VideoFormat.BitmapBgr24, 640, 480));
            var depthOnly = new VideoMode(30, Channel(VideoFormat.Depth, 320, 240));
            var depthAndJpeg = new VideoMode(30, Channel(VideoFormat.Depth, 640, 480), Channel(VideoFormat.Jpeg, 640, 480));
            var slowDepthOnly = new VideoMode(15, Channel(VideoFormat.Depth, 320, 240));
            Assert.Contains("640 x 480", depthAndColor.Name);

            var compound = CompoundVideoMode.GetCompoundModes(new[] { new[] { depthAndColor, depthOnly }, new[] { slowDepthOnly, depthAndJpeg } }).ToList();

            var mode = Assert.Single(compound);
            Assert.Equal(new[] { depthAndColor, depthAndJpeg }, mode);
            Assert.True(mode.HasSecondaryChannel);
            Assert.Equal(30, mode.FramesPerSecond);
            Assert.Same(mode, CompoundVideoMode.GetDefaultCompoundMode(compound, new[] { depthOnly }));
            Assert.Empty(CompoundVideoMode.GetCompoundModes(new VideoMode[0][]));
            Assert.Throws<ArgumentOutOfRangeException>(() => new CompoundVideoMode(new[] { depthAndColor, depthOnly }));
        }

        [Theory]
        [InlineData(VideoFormat.Depth, 614400)]
        [InlineData(VideoFormat.BayerRggb, 307200)]
        [InlineData(VideoFormat.I420, 460800)]
        [InlineData(VideoFormat.Jpeg, 921600)]
        [InlineData(VideoFormat.Unknown, 1228800)]
        public void FrameSizeFollowsTheFormat(VideoFormat format, int bytes)
        {
            Assert.Equal(bytes, Channel(format, 640, 480).DataSizeInBytes);
        }
    }
}
