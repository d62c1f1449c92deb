// Stand-in for the SharpDX 2.x Toolkit's GPU resources (GraphicsResource, Buffer, Texture, Texture1D, Texture2DBase,
// Texture2D, RenderTarget2D, vertex layouts; not served): each resource is made on a device, which the stand-in never
// creates.
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace SharpDX.Toolkit.Graphics
{
    public abstract class GraphicsResource : Component
    {
        internal GraphicsResource() => throw GraphicsDevice.NoDevice();

        public GraphicsDevice GraphicsDevice => throw GraphicsDevice.NoDevice();

        public static implicit operator SharpDX.Direct3D11.Resource(GraphicsResource from) => throw GraphicsDevice.NoDevice();
    }

    public class Buffer : GraphicsResource
    {
        public BufferDescription Description => throw GraphicsDevice.NoDevice();
        public int ElementCount => throw GraphicsDevice.NoDevice();

        public static Buffer New(GraphicsDevice device, int sizeInBytes, int elementSize, BufferFlags bufferFlags, ResourceUsage usage) => throw GraphicsDevice.NoDevice();
        public static Buffer New(GraphicsDevice device, byte[] initialValue, int elementSize, BufferFlags bufferFlags, Format viewFormat, ResourceUsage usage) => throw GraphicsDevice.NoDevice();
        public static Buffer<T> New<T>(GraphicsDevice device, int elementCount, BufferFlags bufferFlags, ResourceUsage usage) where T : struct => throw GraphicsDevice.NoDevice();

        public Buffer ToStaging() => throw GraphicsDevice.NoDevice();
        public void GetData<T>(ref T toData) where T : struct => throw GraphicsDevice.NoDevice();
        public void GetData<T>(T[] toData) where T : struct => throw GraphicsDevice.NoDevice();
        public void GetData<T>(Buffer stagingBuffer, T[] toData) where T : struct => throw GraphicsDevice.NoDevice();
        public void SetData<T>(T[] fromData, int startIndex, int elementCount, int offsetInBytes, SetDataOptions options) where T : struct => throw GraphicsDevice.NoDevice();

        public static explicit operator SharpDX.Direct3D11.Buffer(Buffer from) => throw GraphicsDevice.NoDevice();
        public static explicit operator UnorderedAccessView(Buffer from) => throw GraphicsDevice.NoDevice();

        public static class Vertex
        {
            public static Buffer<T> New<T>(GraphicsDevice device, T[] value, ResourceUsage usage) where T : struct => throw GraphicsDevice.NoDevice();
        }

        public static class Index
        {
            public static Buffer<T> New<T>(GraphicsDevice device, T[] value, ResourceUsage usage) where T : struct => throw GraphicsDevice.NoDevice();
        }

        public static class StructuredAppend
        {
            public static Buffer<T> New<T>(GraphicsDevice device, int elementCount) where T : struct => throw GraphicsDevice.NoDevice();
        }
    }

    public class Buffer<T> : Buffer where T : struct
    {
    }

    public abstract class Texture : GraphicsResource
    {
        public TextureDescription Description => throw GraphicsDevice.NoDevice();
        public int Width => throw GraphicsDevice.NoDevice();
        public int Height => throw GraphicsDevice.NoDevice();
        public PixelFormat Format => throw GraphicsDevice.NoDevice();
    }

    public record struct TextureDescription(int Width, int Height, PixelFormat Format);

    public class Texture1D : Texture
    {
        public static Texture1D New<T>(GraphicsDevice device, int width, PixelFormat format, T[] textureData, TextureFlags flags, ResourceUsage usage) where T : struct => throw GraphicsDevice.NoDevice();
    }

    public abstract class Texture2DBase : Texture
    {
        public Texture ToStaging() => throw GraphicsDevice.NoDevice();
        public void GetData<T>(Texture stagingTexture, T[] toData) where T : struct => throw GraphicsDevice.NoDevice();
        public void SetData<T>(T[] fromData) where T : struct => throw GraphicsDevice.NoDevice();

        public static explicit operator Surface(Texture2DBase from) => throw GraphicsDevice.NoDevice();
    }

    public class Texture2D : Texture2DBase
    {
        public static Texture2D New(GraphicsDevice device, int width, int height, PixelFormat format, TextureFlags flags, int arraySize, ResourceUsage usage) => throw GraphicsDevice.NoDevice();
    }

    public class RenderTarget2D : Texture2DBase
    {
        public static RenderTarget2D New(GraphicsDevice device, Texture2DDescription description) => throw GraphicsDevice.NoDevice();
        public static RenderTarget2D New(GraphicsDevice device, int width, int height, PixelFormat format, TextureFlags flags, int arraySize) => throw GraphicsDevice.NoDevice();
        public static Texture2DDescription CreateDescription(GraphicsDevice device, int width, int height, PixelFormat format, TextureFlags flags, int arraySize) => throw GraphicsDevice.NoDevice();
        public static Texture2DDescription CreateDescription(GraphicsDevice device, int width, int height, MSAALevel multiSampleCount, PixelFormat format, int arraySize) => throw GraphicsDevice.NoDevice();

        public static implicit operator RenderTargetView(RenderTarget2D from) => throw GraphicsDevice.NoDevice();
    }

    /// <summary>
    /// Describes one element of a vertex layout; a description needs no device.
    /// </summary>
    public struct VertexElement
    {
        public static VertexElement Position<T>(int semanticIndex, int alignedByteOffset) where T : struct => new VertexElement();
        public static VertexElement TextureCoordinate<T>(int semanticIndex, int alignedByteOffset) where T : struct => new VertexElement();
    }

    public class VertexInputLayout
    {
        public static VertexInputLayout New(int slot, params VertexElement[] elements) => throw GraphicsDevice.NoDevice();
    }
}
