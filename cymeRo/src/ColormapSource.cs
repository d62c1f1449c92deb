using System;
using System.Runtime.InteropServices;
using cytaRia.Imaging;

internal sealed partial class ColormapSource : IImageSource
{
	[StructLayout(LayoutKind.Sequential, Pack=1)]
	private struct PixelColor
	{
		public byte Blue;

		public byte Green;

		public byte Red;

		private byte padding;

		public static readonly PixelColor Empty = default(PixelColor);

		public static readonly PixelColor Fallback = new PixelColor
		{
			Red = 1,
			Green = 254,
			Blue = 2
		};

		public static readonly PixelColor Start = new PixelColor
		{
			Red = 255,
			Green = 255,
			Blue = 0
		};

		public static PixelColor FromHsv(double hue, double saturation, double value)
		{
			double scaledHue = hue / 60.0;
			int wholeHue = (int)Math.Floor(scaledHue);
			int sector = wholeHue % 6;
			double fraction = scaledHue - wholeHue;
			double low = value * (1.0 - saturation);
			double rising = value * (1.0 - (1.0 - fraction) * saturation);
			double falling = value * (1.0 - fraction * saturation);
			double blue;
			double green;
			double red;
			switch (sector)
			{
			default:
				blue = (green = (red = 0.0));
				break;
			case 0:
				red = value;
				green = rising;
				blue = low;
				break;
			case 1:
				red = falling;
				green = value;
				blue = low;
				break;
			case 2:
				red = low;
				green = value;
				blue = rising;
				break;
			case 3:
				red = low;
				green = falling;
				blue = value;
				break;
			case 4:
				red = rising;
				green = low;
				blue = value;
				break;
			case 5:
				red = value;
				green = low;
				blue = falling;
				break;
			}
			return new PixelColor
			{
				Red = ToByte(red),
				Green = ToByte(green),
				Blue = ToByte(blue)
			};
		}

		public uint ToUInt()
		{
			return (uint)(Blue + (Green << 8) + (Red << 16));
		}

		private static byte ToByte(double value)
		{
			return (byte)Math.Min(255, Math.Max(0, (int)Math.Round(255.0 * value)));
		}
	}

	private readonly int bufferLength;

	private readonly BitmapInfoSource imageInfo;

	private static readonly uint[] ColorTable;

	public ColormapSource(IVideoSource2 source)
	{
		bufferLength = source.GetFrameCount();
		imageInfo = new BitmapInfoSource(source.GetWidth(), source.GetHeight(), BitmapFormat.Bgr32);
	}

	static ColormapSource()
	{
		uint[] table = new uint[8192];
		table[0] = PixelColor.Start.ToUInt();
		for (int i = 1; i < 1000; i++)
		{
			double position = i * 8.0 / 1000.0;
			double shift = position - 2.9;
			if (shift > 0.0)
			{
				shift /= 1.3;
			}
			if (shift > 1.1)
			{
				shift = 1.1 + (shift - 1.1) / 1.3;
			}
			double hue = 280.0 + shift * 120.0 / 2.0;
			if (hue > 360.0)
			{
				hue -= 360.0;
			}
			double saturation = Math.Min(1.0, 0.6 + (position - 0.8) * 0.4 / 2.0);
			double value = Math.Min(1.0, 0.93 + 0.07 * Math.Sin(shift * 4.0 * Math.PI));
			table[i] = PixelColor.FromHsv(hue, saturation, value).ToUInt();
		}
		for (int j = 1000; j < table.Length; j++)
		{
			table[j] = PixelColor.Fallback.ToUInt();
		}
		ColorTable = table;
	}

	public IFrameBuffer GetBuffer()
	{
		return new SyncByteBuffer(bufferLength);
	}

	public BitmapFormat GetFormat()
	{
		return imageInfo.GetBitmapInfo().Format;
	}

	public IBitmapInfoProvider GetImage()
	{
		return imageInfo;
	}

	public void SetBuffer(IFrameBuffer buffer)
	{
		byte[] depthMap = buffer.GetBytes();
		try
		{
			byte[] pixels = imageInfo.GetBytes();
			try
			{
				ConvertDepth(depthMap, pixels);
			}
			finally
			{
				imageInfo.Reset();
			}
		}
		finally
		{
			buffer.Reset();
		}
	}

	/// <summary>
	/// Colours each 16-bit depth sample (millimetres) from the table, one entry per 8 mm, as a BGRX pixel.
	/// </summary>
	private void ConvertDepth(byte[] depthMap, byte[] pixels)
	{
		int samples = Math.Min(depthMap.Length / 2, pixels.Length / 4);
		for (int i = 0; i < samples; i++)
		{
			uint color = ColorTable[BitConverter.ToUInt16(depthMap, i * 2) >> 3];
			pixels[i * 4] = (byte)color;
			pixels[i * 4 + 1] = (byte)(color >> 8);
			pixels[i * 4 + 2] = (byte)(color >> 16);
			pixels[i * 4 + 3] = 0;
		}
	}

	public static uint[] GetPalette(out ushort minDepth, out ushort maxDepth)
	{
		minDepth = 0;
		maxDepth = 8000;
		uint[] palette = new uint[1001];
		Array.Copy(ColorTable, palette, palette.Length);
		return palette;
	}
}
