/*
 * Turns a GPU buffer of frame data into a texture.
 */
using SharpDX.Toolkit.Graphics;

namespace cymeRo.Rendering.SharpDX
{
    public interface ITextureProducer
    {
        Texture2DBase ProduceTexture(Buffer input);
    }
}
