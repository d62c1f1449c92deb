/*
 * Turns each consumed frame into a fresh 32bpp ARGB Bitmap, replacing the previous frame's bitmap.
 * It fills the bitmap through a conversion routine chosen by the frame's pixel format.
 */
using cytaRia.Imaging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

internal sealed class BitmapRenderer : IFrameConsumer, FrameData
{
	private Bitmap bitmap;

	/// <summary>
	/// Keyed by source format; a frame in any format not listed here makes the lookup throw
	/// KeyNotFoundException.
	/// </summary>
	private static readonly Dictionary<BitmapFormat, Action<byte[], int, int, IntPtr>> converters = new Dictionary<BitmapFormat, Action<byte[], int, int, IntPtr>>
	{
		{
			BitmapFormat.Gray8,
			ImageConverters.CopyImageDataFromGray8ToBitmap32bppArgb
		},
		{
			BitmapFormat.Bgr24,
			ImageConverters.CopyImageDataFromBgr24ToBitmap32bppArgb
		},
		{
			BitmapFormat.Bgr32,
			ImageConverters.CopyImageDataFromBgr32ToBitmap32bppArgb
		},
		{
			BitmapFormat.Rgb24,
			ImageConverters.CopyImageDataFromRgb24ToBitmap32bppArgb
		}
	};

	public Bitmap GetBitmap()
	{
		return bitmap;
	}

	private void SetBitmap(Bitmap value)
	{
		bitmap = value;
	}

	public void ConsumeFrame(IBitmapFrame frame)
	{
		SetBitmap(new Bitmap(frame.GetBitmapInfo().Width, frame.GetBitmapInfo().Height, PixelFormat.Format32bppArgb));
		frame.AccessImageData(delegate(byte[] data)
		{
			CopyToBitmap(data, frame.GetBitmapInfo().Format);
		});
	}

	private void CopyToBitmap(byte[] data, BitmapFormat format)
	{
		// Locks the whole bitmap write-only so the converter can fill the pixel memory at Scan0
		// directly; UnlockBits in finally releases it even if conversion throws.
		BitmapData bitmapdata = GetBitmap().LockBits(new Rectangle(0, 0, GetBitmap().Width, GetBitmap().Height), ImageLockMode.WriteOnly, GetBitmap().PixelFormat);
		try
		{
			converters[format](data, GetBitmap().Width, GetBitmap().Height, bitmapdata.Scan0);
		}
		finally
		{
			GetBitmap().UnlockBits(bitmapdata);
		}
	}
}
