/*
 * Holds a width and height with derived pixel count and aspect ratio, equality on both dimensions,
 * common presets, and an aspect-ratio test rounded to two decimals.
 */
using System;
using cymeRo.Base.Properties;

namespace cymeRo.Base.VideoSource
{
	public struct VideoResolution
	{
		public int Width;
		public int Height;

		public VideoResolution(int width, int height)
		{
			Width = width;
			Height = height;
		}

		public int TotalPixels { get {return Width * Height; } }

		/// <summary>
		/// This is double division, so a zero height yields infinity, or NaN for 0×0.
		/// </summary>
		public double AspectRatio { get { return (double)Width / Height; } }

		public override string ToString()
		{
			return string.Format(Resources.VideoResolutionToStringFormat, Width, Height);
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			if (!(obj is VideoResolution))
				return false;

			VideoResolution other = (VideoResolution)obj;

			return Width == other.Width && Height == other.Height;
		}

		public override int GetHashCode()
		{
			// Equal resolutions share a hash; swapped sizes collide too, as 640×480 and 480×640
			// both give 864.
			return Width ^ Height;
		}

		public static readonly VideoResolution Zero = new VideoResolution();

		public static readonly VideoResolution QVGA = new VideoResolution(320, 240);
		public static readonly VideoResolution VGA = new VideoResolution(640, 480);
		public static readonly VideoResolution HD720 = new VideoResolution(1280, 720);
		public static readonly VideoResolution HD1080 = new VideoResolution(1920, 1080);

		public static bool operator ==(VideoResolution left, VideoResolution right)
		{
			return left.Width == right.Width && left.Height == right.Height;
		}

		public static bool operator !=(VideoResolution left, VideoResolution right)
		{
			return left.Width != right.Width || left.Height != right.Height;
		}

		public static bool HaveSameAspectRatio(VideoResolution left, VideoResolution right)
		{
			if (left == right)
				return true;

			// A side that is zero on one resolution must be zero on the other, so the ratio test
			// below only sees matching zero patterns.
			if ((left.Width == 0) != (right.Width == 0))
				return false;

			if ((left.Height == 0) != (right.Height == 0))
				return false;

			// Rounding to two decimals makes 1280×720 and 1920×1080 both 1.78, while 640×480 gives
			// 1.33.
			return Math.Round(left.AspectRatio, 2) == Math.Round(right.AspectRatio, 2);
		}
	}
}
