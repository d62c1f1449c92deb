// Stand-in: replaces Calibration, CameraCalibration and Transformation of K4AdotNet (the Azure Kinect Sensor SDK
// wrapper, which no registry serves). The simulated device's cameras are ideal pinholes with the nominal fields of
// view, the colour camera 32 mm beside the depth camera; only the members the files call.
using System;
using System.Runtime.InteropServices;

namespace K4AdotNet.Sensor
{
    [StructLayout(LayoutKind.Sequential)]
    public struct CameraCalibration
    {
        public int ResolutionWidth;
        public int ResolutionHeight;
        internal float Fx, Fy, Cx, Cy;
        /// <summary>Largest distance from the axis (at depth 1) that the lens covers; beyond it a pixel is invalid.</summary>
        internal float MetricRadius;

        internal CameraCalibration(int width, int height, float horizontalFovDegrees, float verticalFovDegrees)
        {
            ResolutionWidth = width;
            ResolutionHeight = height;
            Fx = width / 2f / (float)Math.Tan(horizontalFovDegrees * Math.PI / 360);
            Fy = height / 2f / (float)Math.Tan(verticalFovDegrees * Math.PI / 360);
            Cx = width / 2f;
            Cy = height / 2f;
            MetricRadius = 1.7f;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Calibration
    {
        public CameraCalibration DepthCameraCalibration;
        public CameraCalibration ColorCameraCalibration;
        /// <summary>Position of the colour camera in the depth camera's space, millimetres.</summary>
        internal float ColorOffsetX, ColorOffsetY, ColorOffsetZ;
        public DepthMode DepthMode;
        public ColorResolution ColorResolution;

        public bool IsValid => DepthCameraCalibration.ResolutionWidth > 0 || ColorCameraCalibration.ResolutionWidth > 0;

        public static void CreateDummy(DepthMode depthMode, ColorResolution colorResolution, out Calibration calibration)
        {
            depthMode.GetNominalFov(out var dh, out var dv);
            colorResolution.GetNominalFov(out var ch, out var cv);
            calibration = new Calibration
            {
                DepthCameraCalibration = new CameraCalibration(depthMode.WidthPixels(), depthMode.HeightPixels(), dh, dv),
                ColorCameraCalibration = colorResolution == ColorResolution.Off ? default
                    : new CameraCalibration(colorResolution.WidthPixels(), colorResolution.HeightPixels(), ch, cv),
                ColorOffsetX = 32,
                DepthMode = depthMode,
                ColorResolution = colorResolution,
            };
        }

        public Transformation CreateTransformation() => new Transformation(this);

        public Float2? Convert2DTo2D(Float2 sourcePoint2D, float sourceDepthMm, CalibrationGeometry sourceCamera, CalibrationGeometry targetCamera)
        {
            var source = Camera(sourceCamera);
            var target = Camera(targetCamera);
            if (source.ResolutionWidth == 0 || target.ResolutionWidth == 0 || sourceDepthMm <= 0)
                return null;
            var sign = sourceCamera == targetCamera ? 0 : sourceCamera == CalibrationGeometry.Depth ? 1 : -1;
            var x = (sourcePoint2D.X - source.Cx) / source.Fx * sourceDepthMm - sign * ColorOffsetX;
            var y = (sourcePoint2D.Y - source.Cy) / source.Fy * sourceDepthMm - sign * ColorOffsetY;
            var z = sourceDepthMm - sign * ColorOffsetZ;
            if (z <= 0)
                return null;
            return new Float2(x / z * target.Fx + target.Cx, y / z * target.Fy + target.Cy);
        }

        internal CameraCalibration Camera(CalibrationGeometry camera)
            => camera == CalibrationGeometry.Depth ? DepthCameraCalibration : ColorCameraCalibration;
    }

    public sealed class Transformation : IDisposable
    {
        private readonly Calibration calibration;

        public Transformation(Calibration calibration)
        {
            this.calibration = calibration;
        }

        /// <summary>
        /// Three shorts (X, Y, Z in millimetres) per pixel of <paramref name="depthImage"/>; 0, 0, 0 where the depth is
        /// 0 or the pixel lies beyond the lens' metric radius.
        /// </summary>
        public void DepthImageToPointCloud(Image depthImage, CalibrationGeometry camera, Image xyzImage)
        {
            var cam = calibration.Camera(camera);
            var width = depthImage.WidthPixels;
            var height = depthImage.HeightPixels;
            var depth = new short[width * height];
            depthImage.CopyTo(depth);
            var xyz = new short[depth.Length * 3];
            for (int y = 0, i = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++, i++)
                {
                    var nx = (x - cam.Cx) / cam.Fx;
                    var ny = (y - cam.Cy) / cam.Fy;
                    if (depth[i] <= 0 || nx * nx + ny * ny > cam.MetricRadius * cam.MetricRadius)
                        continue;
                    xyz[3 * i] = (short)Math.Round(nx * depth[i]);
                    xyz[3 * i + 1] = (short)Math.Round(ny * depth[i]);
                    xyz[3 * i + 2] = depth[i];
                }
            }
            xyzImage.FillFrom(xyz);
        }

        public void Dispose()
        {
        }
    }
}
