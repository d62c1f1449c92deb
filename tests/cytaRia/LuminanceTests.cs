using cytaRia.Imaging;
using Xunit;

namespace cymeRo.Tests.cytaRia
{
    public class LuminanceTests
    {
        [Theory]
        [InlineData(BitmapFormat.Gray8, 1, new byte[] { 10 }, 2560)]
        [InlineData(BitmapFormat.Gray16, 2, new byte[] { 0x34, 0x12 }, 0x1234)]
        [InlineData(BitmapFormat.Bgr24, 3, new byte[] { 255, 255, 255 }, 65280)]
        [InlineData(BitmapFormat.Rgb24, 3, new byte[] { 255, 0, 0 }, 19518)]
        [InlineData(BitmapFormat.Bgr32, 4, new byte[] { 0, 0, 255, 0 }, 19518)]
        public void EachFrameGetsTheMeanLumaOfItsPixels(BitmapFormat format, int bytesPerPixel, byte[] pixel, double expected)
        {
            // A 2x1 frame of the pixel and a black one halves the luma of the pixel.
            var frame = new byte[2 * bytesPerPixel];
            pixel.CopyTo(frame, 0);
            var calculator = new LuminanceCalculator(0, 0, 2, 1, format, bytesPerPixel);

            calculator.Add(frame);

            Assert.Equal(expected / 2, calculator.GetResult().LuminanceByFrame[0]);
        }

        [Fact]
        public void FramesAreNumberedFromTheBeginFrameAndThoseAfterTheEndAreLeftOut()
        {
            var calculator = new LuminanceCalculator(10, 11, 1, 1, BitmapFormat.Gray8, 1);
            calculator.Add(new byte[] { 1 });
            calculator.Add(new byte[] { 2 });
            calculator.Add(new byte[] { 3 });

            LuminanceData data = calculator.GetResult();
            Assert.Equal(10, data.BeginFrame);
            Assert.Equal(2, data.FramesCount);
            Assert.Equal(new double[] { 256, 512 }, data.LuminanceByFrame);
            data.Add(7, 11);
            Assert.Equal(7, data.LuminanceByFrame[1]);
        }
    }
}
