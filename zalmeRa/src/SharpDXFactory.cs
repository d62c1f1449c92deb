/*
 * Creates the SharpDX Toolkit graphics device and the GPU resources the rest of the program uses.
 * Device creation uses only the default adapter and accepts only hardware adapters that support
 * feature level 11.0; otherwise it yields null and the caller can raise the hardware error. Most
 * resource helpers take a DisposeCollector and pass the new object through Collect, so it is
 * released when that collector is disposed. The buffer helpers differ mainly in usage and flags,
 * which fix whether the CPU or GPU may write the data.
 */
using System;
using SharpDX;
using SharpDX.DXGI;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.Toolkit.Graphics;
using BufferFlags = SharpDX.Toolkit.Graphics.BufferFlags;
using PixelFormat = SharpDX.Toolkit.Graphics.PixelFormat;
using Buffer = SharpDX.Toolkit.Graphics.Buffer;
using Texture1D = SharpDX.Toolkit.Graphics.Texture1D;
using Texture2D = SharpDX.Toolkit.Graphics.Texture2D;

namespace zalmeRa
{
    public static class SharpDXFactory
    {
        /// <summary>
        /// Used with HasFlag to spot adapters that report themselves as software renderers.
        /// </summary>
        private const AdapterFlags DXGI_ADAPTER_FLAG_SOFTWARE = AdapterFlags.Software;
        /// <summary>
        /// Matched together with the device ID below by IsMicrosoftBasicRenderDriver; both must be
        /// equal for the adapter to be rejected.
        /// </summary>
        private const int BASIC_RENDER_DRIVER_VENDOR_ID       = 0x1414;
        private const int BASIC_RENDER_DRIVER_DEVICE_ID       = 0x8C;

        /// <summary>
        /// Returns null rather than throwing, both when the default adapter fails the checks and
        /// when any step throws, so callers must test for null. The device is requested at feature
        /// level 11.0 only, the same level IsAdapterSupported checks.
        /// </summary>
        public static GraphicsDevice TryCreateSupportedDevice()
        {
            try {
                var adapter = GraphicsAdapter.Default;
                return IsAdapterSupported(adapter)
                    ? GraphicsDevice.New(adapter, featureLevels: new[] { FeatureLevel.Level_11_0 })
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Always throws; this is the intended follow-up when TryCreateSupportedDevice returns
        /// null.
        /// </summary>
        public static void ThrowNotSupportedOnCurrentHardware()
        {
            throw new NotSupportedException("Cannot run on current hardware. DirectX 11 compatible GPU is needed.");
        }

        /// <summary>
        /// All three tests must pass. Because of short-circuiting, the feature level is queried
        /// only for adapters that are neither flagged as software nor the basic render driver.
        /// </summary>
        private static bool IsAdapterSupported(GraphicsAdapter adapter)
        {
            return !IsSoftwareAdapter(adapter) &&
                   !IsMicrosoftBasicRenderDriver(adapter) &&
                   adapter.IsProfileSupported(FeatureLevel.Level_11_0);
        }

        /// <summary>
        /// Both IDs must match; another device from the same vendor still counts as supported.
        /// </summary>
        private static bool IsMicrosoftBasicRenderDriver(GraphicsAdapter adapter)
        {
            return adapter.Description.VendorId == BASIC_RENDER_DRIVER_VENDOR_ID &&
                   adapter.Description.DeviceId == BASIC_RENDER_DRIVER_DEVICE_ID;
        }

        private static bool IsSoftwareAdapter(GraphicsAdapter adapter)
        {
            return adapter.Description.Flags.HasFlag(DXGI_ADAPTER_FLAG_SOFTWARE);
        }

        /// <summary>
        /// Effect data comes from the context's provider by name and is compiled on the context's
        /// device, so both must be set before the first call.
        /// </summary>
        public static Effect CreateEffect(DisposeCollector collector, SharpDXContext context, string effectName)
        {
            var effectData = context.EffectDataProvider.GetEffectData(effectName);
            var effect = new Effect(context.Device, effectData, null);
            return collector.Collect(effect);
        }

        /// <summary>
        /// Dynamic usage lets the CPU rewrite the contents after creation, while the missing
        /// unordered-access flag leaves shaders read-only access. The element count is sizeInBytes
        /// divided by elementSize, e.g. 4096 bytes of 4-byte floats gives 1024 elements.
        /// </summary>
        public static Buffer CreateInputBuffer(DisposeCollector collector, GraphicsDevice device, int sizeInBytes,
            int elementSize = sizeof(float))
        {
            return collector.Collect(Buffer.New(device,
                                                sizeInBytes,
                                                elementSize,
                                                BufferFlags.StructuredBuffer | BufferFlags.ShaderResource,
                                                ResourceUsage.Dynamic));
        }

        /// <summary>
        /// The contents are fixed at creation from value and cannot be updated afterwards.
        /// Structured buffers use Format.Unknown because their stride, not a pixel format, defines
        /// each element; 12 bytes with the default stride gives 3 elements.
        /// </summary>
        public static Buffer CreateImmutableBuffer(DisposeCollector collector, GraphicsDevice device,
            byte[] value, int elementSize = sizeof(float))
        {
            return collector.Collect(Buffer.New(device,
                                                value,
                                                elementSize,
                                                BufferFlags.StructuredBuffer | BufferFlags.ShaderResource,
                                                Format.Unknown,
                                                ResourceUsage.Immutable));
        }

        /// <summary>
        /// Unordered access lets a shader write results, shader-resource access lets a later pass
        /// read them, and Default usage keeps the data in GPU-only memory.
        /// </summary>
        public static Buffer CreateOutputBuffer(DisposeCollector collector, GraphicsDevice device,
            int sizeInBytes, int elementSize = sizeof(float))
        {
            return collector.Collect(Buffer.New(device,
                                                sizeInBytes,
                                                elementSize,
                                                BufferFlags.StructuredBuffer | BufferFlags.UnorderedAccess | BufferFlags.ShaderResource,
                                                ResourceUsage.Default));
        }

        /// <summary>
        /// An RGBA 8-bit normalized texture with a single array slice, writable by a compute shader
        /// and readable as a shader resource.
        /// </summary>
        public static Texture2D CreateOutputTexture(DisposeCollector collector, GraphicsDevice device,
            int width, int height)
        {
            return collector.Collect(Texture2D.New(device,
                                                   width,
                                                   height,
                                                   SharpDX.Toolkit.Graphics.PixelFormat.R8G8B8A8.UNorm,
                                                   TextureFlags.UnorderedAccess | TextureFlags.ShaderResource,
                                                   1,
                                                   ResourceUsage.Default));
        }

        /// <summary>
        /// Immutable by default, so value must already hold the final vertices.
        /// </summary>
        public static Buffer<T> AllocBufferVertex<T>(DisposeCollector collector, GraphicsDevice device, T[] value,
            ResourceUsage usage = ResourceUsage.Immutable)
            where T : struct
        {
            return collector.Collect(Buffer.Vertex.New(device, value, usage));
        }

        /// <summary>
        /// Same pattern as the vertex helper, but for index data.
        /// </summary>
        public static Buffer<T> AllocBufferIndex<T>(DisposeCollector collector, GraphicsDevice device, T[] value,
            ResourceUsage usage = ResourceUsage.Immutable)
            where T : struct
        {
            return collector.Collect(Buffer.Index.New(device, value, usage));
        }

        /// <summary>
        /// Unlike the other helpers, this one registers nothing with a collector.
        /// </summary>
        public static VertexInputLayout AllocVertexInputLayout(int slot, params VertexElement[] vertexElements)
        {
            return VertexInputLayout.New(slot, vertexElements);
        }

        /// <summary>
        /// Defaults to a single slice that can be rendered into and then sampled.
        /// </summary>
        public static RenderTarget2D AllocRenderTarget2D(DisposeCollector collector, GraphicsDevice device,
            int width, int height, PixelFormat format, TextureFlags flags = TextureFlags.RenderTarget | TextureFlags.ShaderResource,
            int arraySize = 1)
        {
            return collector.Collect(RenderTarget2D.New(device, width, height, format, flags, arraySize));
        }

        /// <summary>
        /// The element stride comes from T.
        /// </summary>
        public static Buffer<T> AllocBufferStructuredAppend<T>(DisposeCollector collector, GraphicsDevice device,
            int size)
            where T : struct
        {
            return collector.Collect(Buffer.StructuredAppend.New<T>(device, size));
        }

        /// <summary>
        /// The caller supplies the flags directly, and T sets the element size.
        /// </summary>
        public static Buffer<T> AllocBuffer<T>(DisposeCollector collector, GraphicsDevice device, int elementCount,
            BufferFlags bufferFlags, ResourceUsage usage = ResourceUsage.Default) where T : struct
        {
            return collector.Collect(Buffer.New<T>(device, elementCount, bufferFlags, usage));
        }

        public static Texture2D AllocTexture2D(DisposeCollector collector, GraphicsDevice device, int width, int height,
            PixelFormat format, TextureFlags flags = TextureFlags.ShaderResource, int arraySize = 1, ResourceUsage usage = ResourceUsage.Default)
        {
            return collector.Collect(Texture2D.New(device, width, height, format, flags, arraySize, usage));
        }

        /// <summary>
        /// Immutable by default, so textureData is uploaded once at creation.
        /// </summary>
        public static Texture1D AllocTexture1D<T>(DisposeCollector collector, GraphicsDevice device, int width, PixelFormat format,
            T[] textureData, TextureFlags flags = TextureFlags.ShaderResource, ResourceUsage usage = ResourceUsage.Immutable)
            where T : struct
        {
            return collector.Collect(Texture1D.New(device, width, format, textureData, flags, usage));
        }
    }
}
