/*
 * Exposes a LensCorrectionFilter as an ITextureFilter, forwarding Apply to it and disposing it
 * when the wrapper is disposed.
 */
using cytaRia.Imaging;
using cymeRo;
using cymeRo.Rendering.SharpDX;
using System;
using SharpDX.Toolkit.Graphics;

internal sealed class TextureFilterWrapper : ITextureFilter, IDisposable
{
	private readonly LensCorrectionFilter filter;

	public TextureFilterWrapper(LensCorrectionFilter librarian)
	{
		this.filter = librarian;
	}

	public void Dispose()
	{
		this.filter.Dispose();
	}

	public Texture2DBase Apply(Texture2DBase source)
	{
		return this.filter.Apply(source);
	}
}
