/// <summary>
/// Replaces pixels that match a fixed byte pattern in a source frame with the pixels at the same
/// place in a background frame, and writes the result to a target frame of the given width and
/// height. Two layouts are handled: a packed one with four bytes per two-pixel pair, and a planar
/// one with a full luma plane followed by two quarter-size chroma planes. All three buffers must
/// share the layout and size. When target and source are the same buffer, non-matching pixels are
/// left in place rather than copied.
/// </summary>
internal sealed class KeyedFrameMerger : IImageCopier
{
    private readonly ByteArrayPair pair;
    private readonly int width;
    private readonly int height;
    private readonly YuvFormat format;

    public KeyedFrameMerger(ByteArrayPair pair, int width, int height, YuvFormat format)
    {
        this.pair = pair;
        this.width = width;
        this.height = height;
        this.format = format;
    }

    public ByteArrayPair Pair
    {
        get { return this.pair; }
    }

    // Packed 4:2:2 layout: every four bytes hold two pixels.
    private unsafe void MergePacked(byte* source, byte* target, byte* background)
    {
        // Each four-byte group covers two pixels, so a row has width/2 groups; with an odd width
        // the last pixel is not visited.
        int pairsPerRow = this.width >> 1;
        byte* src = source;
        byte* dst = target;
        byte* back = background;
        for (int rows = this.height; rows > 0; rows--)
        {
            for (int pairs = pairsPerRow; pairs > 0; pairs--)
            {
                byte first = src[0];
                byte second = src[1];
                byte third = src[2];
                byte fourth = src[3];
                // The whole group is swapped only when all four bytes match the pattern; a single
                // differing byte keeps the source group.
                if (first == 165 && second == 43 && third == 166 && fourth == 20)
                {
                    dst[0] = back[0];
                    dst[1] = back[1];
                    dst[2] = back[2];
                    dst[3] = back[3];
                }
                else if (target != source)
                {
                    dst[0] = first;
                    dst[1] = second;
                    dst[2] = third;
                    dst[3] = fourth;
                }
                src += 4;
                dst += 4;
                back += 4;
            }
        }
    }

    // Planar 4:2:0 layout: a luma plane followed by two quarter-size chroma planes.
    private unsafe void MergePlanar(byte* source, byte* target, byte* background)
    {
        // For width 4 and height 2: planeSize is 8 and chromaSize is 2, so U starts at byte 8 and
        // V at byte 10.
        int halfWidth = this.width / 2;
        int planeSize = this.width * this.height;
        int chromaSize = planeSize >> 2;

        byte* srcRow0 = source;
        byte* srcRow1 = source + this.width;
        byte* srcU = source + planeSize;
        byte* srcV = srcU + chromaSize;

        byte* dstRow0 = target;
        byte* dstRow1 = target + this.width;
        byte* dstU = target + planeSize;
        byte* dstV = dstU + chromaSize;

        byte* backRow0 = background;
        byte* backRow1 = background + this.width;
        byte* backU = background + planeSize;
        byte* backV = backU + chromaSize;

        // Each inner step handles a 2x2 luma block that shares one U byte and one V byte, so rows
        // are walked in pairs.
        for (int rowPairs = this.height / 2; rowPairs > 0; rowPairs--)
        {
            for (int columnPairs = halfWidth; columnPairs > 0; columnPairs--)
            {
                byte u = *srcU++;
                byte v = *srcV++;
                byte topLeft = *srcRow0++;
                byte topRight = *srcRow0++;
                byte bottomLeft = *srcRow1++;
                byte bottomRight = *srcRow1++;
                // Both left luma bytes, both right luma bytes and both chroma bytes must match;
                // otherwise the block is copied unchanged.
                if (topLeft == 165 && bottomLeft == 165 && u == 43 && topRight == 166 && bottomRight == 166 && v == 20)
                {
                    dstRow0[0] = backRow0[0];
                    dstRow0[1] = backRow0[1];
                    dstRow1[0] = backRow1[0];
                    dstRow1[1] = backRow1[1];
                    *dstU = *backU;
                    *dstV = *backV;
                }
                else if (target != source)
                {
                    dstRow0[0] = topLeft;
                    dstRow0[1] = topRight;
                    dstRow1[0] = bottomLeft;
                    dstRow1[1] = bottomRight;
                    *dstU = u;
                    *dstV = v;
                }
                dstRow0 += 2;
                dstRow1 += 2;
                dstU++;
                dstV++;
                backRow0 += 2;
                backRow1 += 2;
                backU++;
                backV++;
            }
            // The row pointers have already moved one row width across, so adding another width
            // skips the row the partner pointer just handled and lands on the next row pair.
            backRow0 += this.width;
            backRow1 += this.width;
            dstRow0 += this.width;
            dstRow1 += this.width;
            srcRow0 += this.width;
            srcRow1 += this.width;
        }
    }
}
