/*
 * Declares what a holder of a WPF D3DImage exposes: the image, its graphics device and its pixel
 * size.
 */
using SharpDX.Toolkit.Graphics;
using System.Windows.Interop;

namespace cymeRo.Rendering.SharpDX
{
    internal interface ID3DImageContainer
    {
        D3DImage Image { get; set; }
        GraphicsDevice GraphicsDevice { get; }

        int ImageWidth { get; }
        int ImageHeight { get; }
    }
}
