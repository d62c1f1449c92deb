/*
 * Lets a renderer take a texture filter applied before drawing; ownsFilter is false by default.
 */
using SharpDX.Toolkit.Graphics;

namespace cymeRo.Rendering.SharpDX
{
    public interface IPreRenderFilterable
    {
        GraphicsDevice GraphicsDevice { get; }
        ITextureFilter PreRenderFilter { get; }
        void SetPreRenderFilter(ITextureFilter filter, bool ownsFilter = false);
    }
}
