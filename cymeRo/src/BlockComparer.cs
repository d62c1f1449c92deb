sealed partial class BlockComparer : IBackgroundHolder
{
	/// <summary>
	/// Reference frame for every comparison: the detectors read its primary buffer byte for byte in
	/// the same layout as the incoming frame, so it must hold a full frame of the same size and
	/// format.
	/// </summary>
	readonly PixelBufferPair background;
	readonly int width;
	readonly int height;
	readonly YuvFormat format;
	public BlockComparer(PixelBufferPair background, int width, int height, YuvFormat format)
	{
		this.background = background;
		this.width = width;
		this.height = height;
		this.format = format;
	}
	public PixelBufferPair Background
	{
		get
		{
			return background;
		}
	}
	/// <summary>
	/// Overload for callers that only need the marked frame; the match ratio is computed and thrown
	/// away.
	/// </summary>
	public void SubtractBackground(byte[] source, int offset, byte[] destination)
	{
		double matchRatio;
		SubtractBackground(source, offset, destination, out matchRatio);
	}
	/// <summary>
	/// Packed 4:2:2 frames are compared pixel pair by pixel pair, planar 4:2:0 frames 2 by 2 block by block.
	/// </summary>
	public unsafe void SubtractBackground(byte[] source, int offset, byte[] destination, out double matchRatio)
	{
		// Pinning keeps the three arrays in place while raw pointers walk them; each buffer must
		// hold at least one whole frame of width by height in the chosen format, since no bounds
		// are checked.
		fixed (byte* src = source, dst = destination, reference = background.primary)
		{
			// I420 takes the planar path; every other format value is treated as packed 4:2:2.
			if (format == YuvFormat.I420)
				DetectPlanar(src, dst, reference, out matchRatio);
			else
				DetectPacked(src, dst, reference, out matchRatio);
		}
	}
	/// <summary>
	/// Each 4-byte group is Y0 U Y1 V for two horizontal pixels sharing one chroma pair, and input,
	/// output and reference advance in lockstep by 4 bytes.
	/// </summary>
	unsafe void DetectPacked(byte* source, byte* destination, byte* reference, out double matchRatio)
	{
		byte* output;
		byte* input;
		byte* backgroundPixel;
		int y0Diff;
		int uDiff;
		int y1Diff;
		int vDiff;
		int column;
		int matched;
		int row;
		byte y0;
		byte u;
		byte y1;
		byte v;
		// Odd widths lose their last column here, because the shift rounds down.
		int pairsPerRow = width >> 1;
		row = height;
		input = source;
		output = destination;
		backgroundPixel = reference;
		matched = 0;
		for (; row > 0; row--)
		{
			for (column = pairsPerRow; column > 0; column--)
			{
				y0 = *input;
				u = input[1];
				y1 = input[2];
				v = input[3];
				y0Diff = backgroundPixel[0] - y0;
				uDiff = backgroundPixel[1] - u;
				y1Diff = backgroundPixel[2] - y1;
				vDiff = backgroundPixel[3] - v;
				if (y0Diff < 0)
				{
					y0Diff = -y0Diff;
				}
				if (uDiff < 0)
				{
					uDiff = -uDiff;
				}
				if (y1Diff < 0)
				{
					y1Diff = -y1Diff;
				}
				if (vDiff < 0)
				{
					vDiff = -vDiff;
				}
				// Luma may differ by up to 15 and chroma by up to 10 per channel; for example, a
				// background Y0 of 100 against an input of 112 gives 12 and still counts as
				// background.
				if (y0Diff <= 15 && uDiff <= 10 && y1Diff <= 15 && vDiff <= 10)
				{
					matched++;
					// A matching pair is overwritten with a fixed marker value so background areas
					// show as one flat colour.
					output[0] = 165;
					output[1] = 43;
					output[2] = 166;
					output[3] = 20;
				}
				else if (destination != source)
				{
					// Non-matching pixels are copied only into a separate output; when source and
					// destination are the same array the foreground is already in place and is
					// left untouched.
					output[0] = y0;
					output[1] = u;
					output[2] = y1;
					output[3] = v;
				}
				input = input + 4;
				output = output + 4;
				backgroundPixel = backgroundPixel + 4;
			}
		}
		// Fraction of pixel pairs that matched; a 640 by 480 frame has 320 times 480, which is
		// 153600 pairs, so 76800 matches gives 0.5.
		matchRatio = (double)matched / (width / 2 * height);
	}
	/// <summary>
	/// Each 2 by 2 luma block shares one U and one V sample, so a block matches only if all four Y
	/// values and both chroma values are within tolerance.
	/// </summary>
	unsafe void DetectPlanar(byte* source, byte* destination, byte* reference, out double matchRatio)
	{
		byte* outputRow0;
		byte* outputRow1;
		byte* inputRow0;
		byte* inputRow1;
		byte* referenceRow0;
		byte* referenceRow1;
		byte* referenceU;
		int planeSize;
		byte* referenceV;
		int diff01;
		int diff00;
		int diff10;
		int diff11;
		int rowPairs;
		int uDiff;
		int quarterSize;
		int vDiff;
		byte* inputU;
		byte* outputU;
		int matched;
		int column;
		byte* inputV;
		byte* outputV;
		byte u;
		byte v;
		byte y00;
		byte y01;
		byte y10;
		byte y11;
		int columnPairs = width >> 1;
		rowPairs = height >> 1;
		// The Y plane is width times height bytes, followed by U and V planes of a quarter of that
		// each, the same in all three buffers.
		planeSize = width * height;
		quarterSize = planeSize >> 2;
		inputRow0 = source;
		// The second row pointers start one line below the first so each inner step covers two
		// rows at once.
		inputRow1 = source + width;
		inputU = source + planeSize;
		inputV = inputU + quarterSize;
		outputRow0 = destination;
		outputRow1 = destination + width;
		outputU = destination + planeSize;
		outputV = outputU + quarterSize;
		referenceRow0 = reference;
		referenceRow1 = reference + width;
		referenceU = reference + planeSize;
		referenceV = referenceU + quarterSize;
		matched = 0;
		for (; rowPairs > 0; rowPairs--)
		{
			for (column = columnPairs; column > 0; column--)
			{
				// The chroma pointers advance one byte per block with no row skip, because a
				// chroma row is exactly width/2 bytes.
				u = *inputU++;
				v = *inputV++;
				y00 = *inputRow0++;
				y01 = *inputRow0++;
				y10 = *inputRow1++;
				y11 = *inputRow1++;
				diff00 = (*referenceRow0++ - y00);
				diff01 = (*referenceRow0++ - y01);
				diff10 = (*referenceRow1++ - y10);
				diff11 = (*referenceRow1++ - y11);
				uDiff = (*referenceU++ - u);
				vDiff = (*referenceV++ - v);
				if (diff00 < 0)
				{
					diff00 = -diff00;
				}
				if (diff01 < 0)
				{
					diff01 = -diff01;
				}
				if (diff10 < 0)
				{
					diff10 = -diff10;
				}
				if (diff11 < 0)
				{
					diff11 = -diff11;
				}
				if (uDiff < 0)
				{
					uDiff = -uDiff;
				}
				if (vDiff < 0)
				{
					vDiff = -vDiff;
				}
				if (diff00 <= 15 && diff01 <= 15 && diff10 <= 15 && diff11 <= 15 && uDiff <= 10 && vDiff <= 10)
				{
					matched++;
					outputRow0[0] = 165;
					outputRow0[1] = 166;
					outputRow1[0] = 165;
					outputRow1[1] = 166;
					outputU[0] = 43;
					outputV[0] = 20;
				}
				else if (destination != source)
				{
					outputRow0[0] = y00;
					outputRow0[1] = y01;
					outputRow1[0] = y10;
					outputRow1[1] = y11;
					outputU[0] = u;
					outputV[0] = v;
				}
				outputRow0 = outputRow0 + 2;
				outputRow1 = outputRow1 + 2;
				outputU++;
				outputV++;
			}
			// After the inner loop each row pointer has moved one full line, so adding width again
			// skips the line the other pointer already handled.
			referenceRow0 = referenceRow0 + width;
			referenceRow1 = referenceRow1 + width;
			outputRow0 = outputRow0 + width;
			outputRow1 = outputRow1 + width;
			inputRow0 = inputRow0 + width;
			inputRow1 = inputRow1 + width;
		}
		// Ratio over 2 by 2 blocks; 640 by 480 gives 320 times 240, which is 76800 blocks.
		matchRatio = (double)matched / (width / 2 * (height / 2));
	}
}
