/*
 * Draws a finished texture to an output target.
 */
using SharpDX.Toolkit.Graphics;

namespace cymeRo.Rendering.SharpDX
{
    internal interface ITextureRenderer
    {
        void Render(Texture2DBase texture);
    }
}
