// Stand-in: replaces the mode enums and their helper classes (DepthModes, ColorResolutions, FrameRates) of K4AdotNet
// (the Azure Kinect Sensor SDK wrapper, which no registry serves). Values, sizes and nominal fields of view are the
// device's; only the members the files call.
using System;
using System.Collections.Generic;

namespace K4AdotNet.Sensor
{
    public enum ImageFormat
    {
        ColorMjpg = 0,
        ColorBgra32 = 3,
        Depth16 = 4,
        Custom = 8,
    }

    public enum DepthMode
    {
        Off = 0,
        NarrowView2x2Binned,
        NarrowViewUnbinned,
        WideView2x2Binned,
        WideViewUnbinned,
    }

    public enum ColorResolution
    {
        Off = 0,
        R720p,
    }

    public enum FrameRate
    {
        Five = 0,
        Fifteen,
        Thirty,
    }

    public enum WiredSyncMode
    {
        Standalone,
        Master,
        Subordinate,
    }

    public enum CalibrationGeometry
    {
        Depth = 0,
        Color,
    }

    public static class DepthModes
    {
        public static readonly IReadOnlyList<DepthMode> All = (DepthMode[])Enum.GetValues(typeof(DepthMode));

        public static bool HasDepth(this DepthMode depthMode) => depthMode != DepthMode.Off;

        public static bool IsWideView(this DepthMode depthMode)
            => depthMode == DepthMode.WideView2x2Binned || depthMode == DepthMode.WideViewUnbinned;

        public static bool IsBinned(this DepthMode depthMode)
            => depthMode == DepthMode.NarrowView2x2Binned || depthMode == DepthMode.WideView2x2Binned;

        /// <summary>The wide unbinned mode runs at 15 fps at most.</summary>
        public static bool IsCompatibleWith(this DepthMode depthMode, FrameRate frameRate)
            => !(depthMode == DepthMode.WideViewUnbinned && frameRate == FrameRate.Thirty);

        public static int WidthPixels(this DepthMode depthMode)
        {
            switch (depthMode)
            {
                case DepthMode.NarrowView2x2Binned: return 320;
                case DepthMode.NarrowViewUnbinned: return 640;
                case DepthMode.WideView2x2Binned: return 512;
                case DepthMode.WideViewUnbinned: return 1024;
                default: return 0;
            }
        }

        public static int HeightPixels(this DepthMode depthMode)
        {
            switch (depthMode)
            {
                case DepthMode.NarrowView2x2Binned: return 288;
                case DepthMode.NarrowViewUnbinned: return 576;
                default: return WidthPixels(depthMode);
            }
        }

        internal static void GetNominalFov(this DepthMode depthMode, out float horizontalDegrees, out float verticalDegrees)
        {
            horizontalDegrees = depthMode.IsWideView() ? 120 : 75;
            verticalDegrees = depthMode.IsWideView() ? 120 : 65;
        }
    }

    public static class ColorResolutions
    {
        public static readonly IReadOnlyList<ColorResolution> All = (ColorResolution[])Enum.GetValues(typeof(ColorResolution));

        public static int WidthPixels(this ColorResolution colorResolution) => colorResolution == ColorResolution.R720p ? 1280 : 0;

        public static int HeightPixels(this ColorResolution colorResolution) => colorResolution == ColorResolution.R720p ? 720 : 0;

        public static void GetNominalFov(this ColorResolution colorResolution, out float horizontalDegrees, out float verticalDegrees)
        {
            horizontalDegrees = colorResolution == ColorResolution.R720p ? 90 : 0;
            verticalDegrees = colorResolution == ColorResolution.R720p ? 59 : 0;
        }
    }

    public static class FrameRates
    {
        public static int ToNumberHz(this FrameRate frameRate)
            => frameRate == FrameRate.Thirty ? 30 : frameRate == FrameRate.Fifteen ? 15 : 5;

        public static FrameRate FromNumberHz(int frameRateHz)
        {
            switch (frameRateHz)
            {
                case 5: return FrameRate.Five;
                case 15: return FrameRate.Fifteen;
                case 30: return FrameRate.Thirty;
                default: throw new ArgumentOutOfRangeException(nameof(frameRateHz));
            }
        }
    }
}
