/*
 * Removes a background from a GPU frame buffer, optionally reporting the background area.
 */
using SharpDX.Toolkit.Graphics;

namespace cymeRo.Rendering.SharpDX
{
    internal interface IBackgroundSubtractor
    {
        Buffer Subtract(Buffer inputBuffer);
        Buffer Subtract(Buffer inputBuffer, out double backgroundArea);
    }
}
