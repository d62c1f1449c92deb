/// <summary>
/// Replaces pixels that carry a fixed marker color with the pixels at the same position in the
/// stored background frame. Pixels that do not match are copied through. It handles I420 planar
/// frames and a packed layout ordered Y0 U Y1 V. Matching is done per chroma-sharing group, so a
/// group is either replaced whole or kept whole. Source and destination may be the same array; in
/// that case only matched groups are written.
/// </summary>
internal sealed class PixelBackgroundFilter : IBackgroundProcessor
{
	private readonly PixelBufferPair background;

	private readonly int width;

	private readonly int height;

	private readonly YuvFormat format;

	public PixelBufferPair Background
	{
		get
		{
			return this.background;
		}
	}

	public unsafe void ProcessBackground(byte[] source, byte[] destination)
	{
		// All three arrays are pinned for the whole pass. The background is read from its primary
		// buffer.
		fixed (byte* src = source, dst = destination, bg = this.background.primary)
		{
			// Any format other than I420 is treated as packed.
			if (this.format == YuvFormat.I420)
				this.FilterPlanar(src, dst, bg);
			else
				this.FilterPacked(src, dst, bg);
		}
	}

	public PixelBackgroundFilter(PixelBufferPair background, int width, int height, YuvFormat format)
	{
		this.background = background;
		this.width = width;
		this.height = height;
		this.format = format;
	}

	private unsafe void FilterPacked(byte* source, byte* target, byte* backgroundPixels)
	{
		// Each 4-byte group covers two pixels. For width 640, that gives 320 groups and 1280 bytes
		// per row; an odd width leaves its last pixel untouched.
		int pairsPerRow = this.width >> 1;
		int rows = this.height;
		byte* src = source;
		byte* dst = target;
		byte* bg = backgroundPixels;
		while (rows > 0)
		{
			int pairs = pairsPerRow;
			while (pairs > 0)
			{
				byte y0 = *src;
				byte u = src[1];
				byte y1 = src[2];
				byte v = src[3];
				// All four bytes must match for the group to be replaced. When target equals
				// source, unmatched groups are not rewritten, because they already hold the right
				// bytes.
				if (y0 == 165 && u == 43 && y1 == 166 && v == 20)
				{
					*dst = *bg;
					dst[1] = bg[1];
					dst[2] = bg[2];
					dst[3] = bg[3];
				}
				else if (target != source)
				{
					*dst = y0;
					dst[1] = u;
					dst[2] = y1;
					dst[3] = v;
				}
				// All three pointers advance together even when nothing is written, so they stay
				// on the same pixel position.
				src += 4;
				dst += 4;
				bg += 4;
				pairs--;
			}
			rows--;
		}
	}

	private unsafe void FilterPlanar(byte* source, byte* target, byte* backgroundPixels)
	{
		int blocksPerRow = this.width / 2;
		int blockRows = this.height / 2;
		// For 640x480, luma is 307200 bytes and each chroma plane is 76800 bytes. U starts at
		// 307200 and V at 384000, with the same offsets used in all three buffers.
		int lumaSize = this.width * this.height;
		int chromaSize = lumaSize >> 2;
		byte* srcRow0 = source;
		byte* srcRow1 = source + this.width;
		byte* srcU = source + lumaSize;
		byte* srcV = srcU + chromaSize;
		byte* dstRow0 = target;
		byte* dstRow1 = target + this.width;
		byte* dstU = target + lumaSize;
		byte* dstV = dstU + chromaSize;
		byte* bgRow0 = backgroundPixels;
		byte* bgRow1 = backgroundPixels + this.width;
		byte* bgU = backgroundPixels + lumaSize;
		byte* bgV = bgU + chromaSize;
		while (blockRows > 0)
		{
			int blocks = blocksPerRow;
			while (blocks > 0)
			{
				byte u = *srcU++;
				byte v = *srcV++;
				byte y00 = *srcRow0++;
				byte y01 = *srcRow0++;
				byte y10 = *srcRow1++;
				byte y11 = *srcRow1++;
				// A 2x2 luma block and its shared U and V sample must all match. Then the four
				// luma bytes and both chroma bytes are taken from the background.
				if (y00 == 165 && y10 == 165 && u == 43 && y01 == 166 && y11 == 166 && v == 20)
				{
					*dstRow0 = *bgRow0;
					dstRow0[1] = bgRow0[1];
					*dstRow1 = *bgRow1;
					dstRow1[1] = bgRow1[1];
					*dstU = *bgU;
					*dstV = *bgV;
				}
				else if (target != source)
				{
					*dstRow0 = y00;
					dstRow0[1] = y01;
					*dstRow1 = y10;
					dstRow1[1] = y11;
					*dstU = u;
					*dstV = v;
				}
				dstRow0 += 2;
				dstRow1 += 2;
				dstU++;
				dstV++;
				bgRow0 += 2;
				bgRow1 += 2;
				bgU++;
				bgV++;
				blocks--;
			}
			// After a block row, each row pointer has moved one row's width. Adding width again
			// skips the row its partner already covered, so each pair advances two rows.
			bgRow0 += this.width;
			bgRow1 += this.width;
			dstRow0 += this.width;
			dstRow1 += this.width;
			srcRow0 += this.width;
			srcRow1 += this.width;
			blockRows--;
		}
	}
}
