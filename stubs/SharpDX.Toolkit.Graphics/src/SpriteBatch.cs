// Stand-in for SharpDX.Toolkit.Graphics.SpriteBatch (SharpDX 2.x Toolkit, not served): it draws on a device, which
// the stand-in never creates.
namespace SharpDX.Toolkit.Graphics
{
    public class SpriteBatch : Component
    {
        public SpriteBatch(GraphicsDevice graphicsDevice, int sortBatchSize) => throw GraphicsDevice.NoDevice();

        public void Begin(SpriteSortMode sortMode, Effect effect) => throw GraphicsDevice.NoDevice();
        public void Draw(Texture2DBase texture, RectangleF destinationRectangle, Color color) => throw GraphicsDevice.NoDevice();
        public void End() => throw GraphicsDevice.NoDevice();
    }
}
