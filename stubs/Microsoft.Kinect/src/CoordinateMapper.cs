// Stand-in for CoordinateMapper of the Kinect for Windows SDK (Microsoft.Kinect, the v1.x and v2.0 members in one
// class): only the members cymeRo.KinectSdkLegacy and cymeRo.KinectSdk call. It maps by the pinhole geometry of the simulated sensor: nominal Kinect
// focal lengths, image centres, and the colour camera beside the depth camera; camera space in metres, y up.
using System;

namespace Microsoft.Kinect
{
    public sealed class CoordinateMapper
    {
        // v1: depth and colour at 640x480 (depth at 320x240 halves the focal length).
        private const float V1DepthFocal = 571.26f, V1ColorFocal = 531.15f, V1ColorOffset = 0.025f;

        // v2: depth at 512x424, colour at 1920x1080.
        private const float V2DepthFocal = 365.5f, V2DepthCx = 256f, V2DepthCy = 212f;
        private const float V2ColorFocal = 1081.37f, V2ColorCx = 959.5f, V2ColorCy = 539.5f, V2ColorOffset = 0.052f;

        internal CoordinateMapper()
        {
        }

        #region SDK v1.x

        public SkeletonPoint MapDepthPointToSkeletonPoint(DepthImageFormat depthImageFormat, DepthImagePoint depthImagePoint)
        {
            int width = depthImageFormat == DepthImageFormat.Resolution320x240Fps30 ? 320 : 640;
            float focal = V1DepthFocal * width / 640, z = depthImagePoint.Depth / 1000f;
            return new SkeletonPoint
            {
                X = (depthImagePoint.X - width / 2) * z / focal,
                Y = (width * 3 / 8 - depthImagePoint.Y) * z / focal,
                Z = z,
            };
        }

        public void MapDepthFrameToSkeletonFrame(DepthImageFormat depthImageFormat, DepthImagePixel[] depthPixelData, SkeletonPoint[] skeletonPoints)
        {
            int width = depthImageFormat == DepthImageFormat.Resolution320x240Fps30 ? 320 : 640;
            for (int i = 0; i < depthPixelData.Length; i++)
                skeletonPoints[i] = MapDepthPointToSkeletonPoint(depthImageFormat,
                    new DepthImagePoint { X = i % width, Y = i / width, Depth = depthPixelData[i].Depth });
        }

        public ColorImagePoint MapDepthPointToColorPoint(DepthImageFormat depthImageFormat, DepthImagePoint depthImagePoint, ColorImageFormat colorImageFormat)
        {
            var point = MapDepthPointToSkeletonPoint(depthImageFormat, depthImagePoint);
            return new ColorImagePoint
            {
                X = (int)Math.Round(320 + V1ColorFocal * (point.X + V1ColorOffset) / point.Z),
                Y = (int)Math.Round(240 - V1ColorFocal * point.Y / point.Z),
            };
        }

        #endregion

        #region SDK v2.0

        /// <summary>
        /// For each depth pixel, row by row, the camera-space x and y of its ray at 1 m.
        /// </summary>
        public PointF[] GetDepthFrameToCameraSpaceTable()
        {
            int width = FrameDescription.Depth.Width;
            var table = new PointF[FrameDescription.Depth.LengthInPixels];
            for (int i = 0; i < table.Length; i++)
                table[i] = new PointF { X = (i % width - V2DepthCx) / V2DepthFocal, Y = (V2DepthCy - i / width) / V2DepthFocal };
            return table;
        }

        public ColorSpacePoint MapDepthPointToColorSpace(DepthSpacePoint depthPoint, ushort depth)
        {
            float z = depth / 1000f;
            float x = (depthPoint.X - V2DepthCx) / V2DepthFocal * z, y = (V2DepthCy - depthPoint.Y) / V2DepthFocal * z;
            return new ColorSpacePoint { X = V2ColorCx + V2ColorFocal * (x + V2ColorOffset) / z, Y = V2ColorCy - V2ColorFocal * y / z };
        }

        public DepthSpacePoint MapCameraPointToDepthSpace(CameraSpacePoint cameraPoint)
        {
            return new DepthSpacePoint
            {
                X = V2DepthCx + V2DepthFocal * cameraPoint.X / cameraPoint.Z,
                Y = V2DepthCy - V2DepthFocal * cameraPoint.Y / cameraPoint.Z,
            };
        }

        #endregion
    }
}
