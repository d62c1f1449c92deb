// Stand-in for the SharpDX 2.x Toolkit's PixelFormat and the graphics enums the files use (not served). PixelFormat
// wraps a DXGI format, as the Toolkit's does.
using System;
using SharpDX.DXGI;

namespace SharpDX.Toolkit.Graphics
{
    public struct PixelFormat : IEquatable<PixelFormat>
    {
        public readonly Format Value;

        private PixelFormat(Format format)
        {
            Value = format;
        }

        public bool Equals(PixelFormat other) => Value == other.Value;
        public override bool Equals(object obj) => obj is PixelFormat other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();

        public static bool operator ==(PixelFormat left, PixelFormat right) => left.Equals(right);
        public static bool operator !=(PixelFormat left, PixelFormat right) => !left.Equals(right);
        public static implicit operator Format(PixelFormat from) => from.Value;

        public static class B8G8R8X8
        {
            public static readonly PixelFormat UNorm = new PixelFormat(Format.B8G8R8X8_UNorm);
        }

        public static class R8G8B8A8
        {
            public static readonly PixelFormat UNorm = new PixelFormat(Format.R8G8B8A8_UNorm);
        }

        public static class R32G32B32A32
        {
            public static readonly PixelFormat Float = new PixelFormat(Format.R32G32B32A32_Float);
        }
    }

    [Flags]
    public enum BufferFlags
    {
        None = 0,
        ShaderResource = 8,
        UnorderedAccess = 128,
        StructuredBuffer = 4096
    }

    [Flags]
    public enum TextureFlags
    {
        ShaderResource = 8,
        RenderTarget = 32,
        UnorderedAccess = 128
    }

    public enum MSAALevel
    {
        None = 1
    }

    public enum DepthFormat
    {
        None
    }

    public enum PresentInterval
    {
        Immediate = -2147483648
    }

    public enum SetDataOptions
    {
        Discard = 1
    }

    public enum PrimitiveType
    {
        TriangleList = 4
    }

    public enum SpriteSortMode
    {
        Immediate = 1
    }
}
