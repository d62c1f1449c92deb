/*
 * Transforms one GPU texture into another, so filters can be chained.
 */
using SharpDX.Toolkit.Graphics;

namespace cymeRo.Rendering.SharpDX
{
    public interface ITextureFilter
    {
        Texture2DBase Apply(Texture2DBase input);
    }
}
