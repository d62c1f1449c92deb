/*
 * Copies a slice of raw frame bytes into a GPU buffer.
 */
using SharpDX.Toolkit.Graphics;

namespace cymeRo.Rendering.SharpDX
{
    internal interface IFrameLoader
    {
        Buffer LoadFrame(byte[] frameData, int offset, int length);
    }
}
