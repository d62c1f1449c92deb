/*
 * Both methods copy d bytes unchanged to the output's start and return d, or return 0 with no copy
 * when f is less than d.
 */
using System;

internal sealed class BlockCopyTransform : ITransformBlock
{
	public int TransformBlock(byte[] a, int c, int d, byte[] e, int f)
	{
		if (f < d)
		{
			return 0;
		}
		Buffer.BlockCopy(a, c, e, 0, d);
		return d;
	}

	public int TransformFinalBlock(byte[] a, int c, int d, byte[] e, int f)
	{
		if (f < d)
		{
			return 0;
		}
		Buffer.BlockCopy(a, c, e, 0, d);
		return d;
	}
}
