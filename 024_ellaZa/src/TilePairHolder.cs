/*
 * Holds the tile pair given at construction and returns it as is; only the constructor calls the
 * private setter, so the pair is never replaced.
 */
using zalleLixMath;
using System.Runtime.CompilerServices;

internal sealed class TilePairHolder : IImageCopier
{
	private ByteArrayPair tilePair;

	public TilePairHolder(ByteArrayPair pair)
	{
		SetTilePair(pair);
	}

	[SpecialName]
	public ByteArrayPair GetTilePair()
	{
		return tilePair;
	}

	private void SetTilePair(ByteArrayPair pair)
	{
		tilePair = pair;
	}
}
