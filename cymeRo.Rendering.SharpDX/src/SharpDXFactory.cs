/*
 * Builds the SharpDX Toolkit GPU objects the renderer needs: a Direct3D 11 device on the default
 * adapter, effects fetched by name through an IEffectDataProvider, structured buffers and a
 * writable texture. Device creation comes first, because every other method takes the device it
 * returns. Buffers differ by role: input buffers are dynamic so the CPU can refill them, immutable
 * buffers are filled once from a byte array, and output buffers are written by shaders through
 * unordered access.
 */
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Toolkit.Graphics;
using Buffer = SharpDX.Toolkit.Graphics.Buffer;
using Texture2D = SharpDX.Toolkit.Graphics.Texture2D;

namespace cymeRo.Rendering.SharpDX
{
    /// <summary>
    /// Contains methods which return complicated types such as <see cref="Effect"/>, <see cref="Buffer"/>, and
    /// <see cref="GraphicsDevice"/>.
    /// </summary>
    internal static class SharpDXFactory
    {
        /// <summary>
        /// Stride in bytes of one structured buffer element, so a 64-byte buffer holds 16 elements.
        /// </summary>
        private const int DefaultElementSize = 4;

        /// <summary>
        /// Returns null, not an exception, when the default adapter is software-only or lacks
        /// feature level 11_0.
        /// </summary>
        public static GraphicsDevice TryCreateSupportedDevice()
        {
            var adapter = GraphicsAdapter.Default;

            return IsAdapterSupported(adapter)
                ? GraphicsDevice.New(
                    adapter, DeviceCreationFlags.None,
                    FeatureLevel.Level_11_0)
                : null;
        }

        private static bool IsAdapterSupported(GraphicsAdapter adapter) =>
            !adapter.Description.Flags.HasFlag(AdapterFlags.Software)
            && adapter.IsProfileSupported(FeatureLevel.Level_11_0);

        public static Effect CreateEffect(GraphicsDevice device, string effectName, IEffectDataProvider effectDataProvider)
        {
            var effectData = effectDataProvider.GetEffectData(effectName);
            return new Effect(device, effectData);
        }

        /// <summary>
        /// Dynamic usage lets the CPU rewrite the contents; sizeInBytes should be a multiple of
        /// elementSize.
        /// </summary>
        public static Buffer CreateInputBuffer(GraphicsDevice device, int sizeInBytes, int elementSize = DefaultElementSize) =>
            Buffer.New(device, sizeInBytes, elementSize, BufferFlags.ShaderResource | BufferFlags.StructuredBuffer, ResourceUsage.Dynamic);

        /// <summary>
        /// The contents are fixed at creation from value, and structured buffers require
        /// Format.Unknown.
        /// </summary>
        public static Buffer CreateImmutableBuffer(GraphicsDevice device, byte[] value, int elementSize = DefaultElementSize) =>
            Buffer.New(device, value, elementSize, BufferFlags.ShaderResource | BufferFlags.StructuredBuffer, Format.Unknown, ResourceUsage.Immutable);

        /// <summary>
        /// Unordered access lets shaders write results here, and Default usage keeps it in GPU
        /// memory.
        /// </summary>
        public static Buffer CreateOutputBuffer(GraphicsDevice device, int sizeInBytes, int elementSize = DefaultElementSize) =>
            Buffer.New(device, sizeInBytes, elementSize, BufferFlags.ShaderResource | BufferFlags.StructuredBuffer | BufferFlags.UnorderedAccess, ResourceUsage.Default);

        /// <summary>
        /// Four 8-bit normalized channels per pixel, which shaders can both write and read.
        /// </summary>
        public static Texture2D CreateOutputTexture(GraphicsDevice device, int width, int height) =>
            Texture2D.New(device, width, height, PixelFormat.R8G8B8A8.UNorm, TextureFlags.ShaderResource | TextureFlags.UnorderedAccess);
    }
}
