/*
 * Draws a texture over the whole presenter back buffer of a graphics device and presents it. It
 * uses one SpriteBatch that it creates and disposes itself, while the device is only borrowed.
 */
using System;
using SharpDX;
using SharpDX.Toolkit.Graphics;

namespace cymeRo.Rendering.SharpDX
{
    internal class PresenterTextureRenderer : ITextureRenderer, IDisposable
    {
        private readonly GraphicsDevice graphicsDevice;
        private readonly SpriteBatch spriteBatch;
        private bool isDisposed;

        public PresenterTextureRenderer(GraphicsDevice graphicsDevice)
        {
            this.graphicsDevice = graphicsDevice;
            this.spriteBatch = new SpriteBatch(graphicsDevice, 2048);
        }

        public void Dispose()
        {
            // This guard means repeated Dispose calls release the sprite batch only once.
            if (!isDisposed)
            {
                spriteBatch.Dispose();
                isDisposed = true;
            }
        }

        public void Render(Texture2DBase texture)
        {
            // After disposal, or while no presenter is attached, the frame is dropped without
            // error.
            if (isDisposed)
                return;
            var presenter = graphicsDevice.Presenter;
            if (presenter == null)
                return;
            graphicsDevice.SetRenderTargets(presenter.BackBuffer);
            graphicsDevice.Viewport = presenter.DefaultViewport;
            graphicsDevice.Clear(Color.Black);
            spriteBatch.Begin(SpriteSortMode.Immediate, null);
            // The texture is stretched to the full viewport, so its aspect ratio is not preserved.
            spriteBatch.Draw(texture, graphicsDevice.Viewport.Bounds, Color.White);
            spriteBatch.End();
            graphicsDevice.Present();
        }
    }
}
