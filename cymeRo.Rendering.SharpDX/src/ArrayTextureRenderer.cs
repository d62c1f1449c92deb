/*
 * Copies a GPU texture into a caller-supplied byte array on each Render call, keeping one staging
 * texture between calls and rebuilding it only when the incoming texture's description differs
 * from the previous one.
 */
using SharpDX.Toolkit.Graphics;

namespace cymeRo.Rendering.SharpDX
{
    internal class ArrayTextureRenderer : ITextureRenderer
    {
        private readonly byte[] destination;
        private TextureDescription prevTextureDesc;
        private Texture stagingTexture;

        public ArrayTextureRenderer(byte[] destination)
        {
            this.destination = destination;
        }

        public void Dispose()
        {
            stagingTexture?.Dispose();
        }

        public void Render(Texture2DBase texture)
        {
            // A staging texture must match the source description, so a new size or format
            // disposes the old copy and builds a fresh one.
            if (prevTextureDesc != texture.Description)
            {
                Dispose();
                stagingTexture = texture.ToStaging();
                prevTextureDesc = texture.Description;
            }

            texture.GetData(stagingTexture, destination);
        }
    }
}
