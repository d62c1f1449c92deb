/*
 * Converts between the imaging library's BitmapFormat and WPF's PixelFormat through two lookup
 * tables built once in the static constructor. Four formats are supported both ways, and any other
 * value throws NotSupportedException naming the value.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using cytaRia.Imaging;

internal static class PixelFormatMapper
{
	private static readonly Dictionary<BitmapFormat, PixelFormat> pixelFormatsByBitmapFormat;

	private static readonly Dictionary<PixelFormat, BitmapFormat> bitmapFormatsByPixelFormat;

	static PixelFormatMapper()
	{
		pixelFormatsByBitmapFormat = new Dictionary<BitmapFormat, PixelFormat>
		{
			{
				BitmapFormat.Gray8,
				PixelFormats.Gray8
			},
			{
				BitmapFormat.Bgr24,
				PixelFormats.Bgr24
			},
			{
				BitmapFormat.Bgr32,
				PixelFormats.Bgr32
			},
			{
				BitmapFormat.Rgb24,
				PixelFormats.Rgb24
			}
		};
		// The reverse map is derived from the forward one, so every entry in one direction has its
		// inverse in the other.
		bitmapFormatsByPixelFormat = new Dictionary<PixelFormat, BitmapFormat>();
		foreach (BitmapFormat key in pixelFormatsByBitmapFormat.Keys)
		{
			bitmapFormatsByPixelFormat[pixelFormatsByBitmapFormat[key]] = key;
		}
	}

	public static PixelFormat ToPixelFormat(this BitmapFormat format)
	{
		// Both maps are written only in the static constructor, so lookups here only read them.
		System.Collections.Generic.Dictionary<cytaRia.Imaging.BitmapFormat, System.Windows.Media.PixelFormat> pixelFormats = pixelFormatsByBitmapFormat;
		BitmapFormat key = format;
		if (!pixelFormats.TryGetValue(key, out var value))
		{
			throw new System.NotSupportedException(EncryptedResourceLoader.GetString(382292110) + format.ToString());
		}
		return value;
	}

	public static BitmapFormat ToBitmapFormat(this PixelFormat format)
	{
		if (!bitmapFormatsByPixelFormat.TryGetValue(format, out var value))
		{
			throw new System.NotSupportedException(EncryptedResourceLoader.GetString(382292130) + format.ToString());
		}
		return value;
	}
}
