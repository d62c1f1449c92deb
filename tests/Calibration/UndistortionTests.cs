using System;
using System.Collections.Generic;
using cymeRo.CameraCalibration;
using cytaRia.Imaging;
using Xunit;

namespace cymeRo.Tests.Calibration
{
    public class UndistortionTests
    {
        const int Width = 640, Height = 480;
        // A barrel lens: F 500, principal point (10, -5) from the centre with Y up, K1 -0.2.
        static readonly CameraIntrinsics2 Lens = new CameraIntrinsics2(Width, Height, 500, 10, -5, -0.2, 0, 0, 0, 1, 0);

        [Fact]
        public void CameraParametersSaveAndLoadBack()
        {
            var saved = new CameraParameters(new CameraIntrinsics2(Width, Height, 500, 10, -5, -0.2, 0.03, 0.001, -0.002, 1.01, 0.002), 0.9).ToJsonString();

            var loaded = CameraParameters.FromJsonString(saved);

            var lens = loaded.ToCalibrationResult();
            Assert.Equal(new object[] { Width, Height, 500.0, 10.0, -5.0, -0.2, 0.03, 0.001, -0.002, 1.01, 0.002, 0.9 },
                new object[] { lens.Width(), lens.Height(), lens.FocalLengthPixels, lens.PrincipalPointX, lens.PrincipalPointY, lens.DistortionK1,
                    lens.DistortionK2, lens.DistortionK3, lens.DistortionK4, lens.PixelAspectRatio, lens.PixelShear, loaded.Scale });
        }

        sealed class Stream : IFrameStream
        {
            readonly CameraSettings2 source = new CameraSettings2();

            public Stream()
            {
                source.SetWidth(Width);
                source.SetHeight(Height);
            }

            public IVideoSource2 GetSource() => source;
            public IFrameStatistics GetStatistics() => null;
            public BitmapFormat GetFormat() => BitmapFormat.Bgr32;
            public bool IsEnabled() => false;
            public PixelBufferPair Background => default(PixelBufferPair);
            public int GetFrameWidth() => Width;
            public int GetFrameHeight() => Height;
            public int GetFrameCount() => 1;
            public int Decode(byte[] source, int offset, int count, byte[] destination) => throw new NotSupportedException();
        }

        [Fact]
        public void ColourChannelUndistortsAPointToWhereAnIdealCameraSeesIt()
        {
            // Seen through the lens, the ray of the ideal point (200, 100) (centred, Y up, at F 500) lands at
            // (500 * 0.4 * 0.96 + 10, 500 * 0.2 * 0.96 - 5) = (202, 91): pixel (522, 149) of a Bgr32 frame.
            var stream = new Stream();
            var channel = new UndistortedFrameSource(0, 0, "Camera", "0", new KeyValuePair<string, string>[0], "Color", stream, null,
                new ConvertingBitmapSource(stream.GetSource(), BitmapFormat.Bgr32, BitmapFormat.Bgr32), BitmapFormat.Bgr32, false, new CameraParameters(Lens, 1), null);
            var frame = new BitmapInfoSource(Width, Height, BitmapFormat.Bgr32);
            frame.Subscribe(pixels =>
            {
                for (int y = 147; y <= 151; y++)
                    for (int x = 520; x <= 524; x++)
                        pixels[4 * (y * Width + x)] = pixels[4 * (y * Width + x) + 1] = pixels[4 * (y * Width + x) + 2] = 255;
            });

            var undistorted = channel.GetBitmapProcessor().ProcessBitmap(frame);

            Assert.Equal(BitmapFormat.Bgr24, undistorted.GetBitmapInfo().Format);
            double sum = 0, sumX = 0, sumY = 0;
            undistorted.Subscribe(pixels =>
            {
                for (int i = 0; i < Width * Height; i++)
                {
                    sum += pixels[3 * i];
                    sumX += pixels[3 * i] * (i % Width);
                    sumY += pixels[3 * i] * (i / Width);
                }
            });
            // The ideal point is pixel (320 + 200, 240 - 100).
            Assert.InRange(sumX / sum, 519.5, 520.5);
            Assert.InRange(sumY / sum, 139.5, 140.5);
        }
    }
}
