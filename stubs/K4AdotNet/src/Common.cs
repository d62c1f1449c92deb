// Stand-in: replaces Sdk, Timeout, Float2 and the time types of K4AdotNet (the Azure Kinect Sensor SDK wrapper,
// which no registry serves). Only the members the files call.
using System.Diagnostics;

namespace K4AdotNet
{
    public static class Sdk
    {
        /// <summary>The SDK's own trace level; the stand-in writes no trace.</summary>
        public static TraceLevel TraceLevel { get; set; }
    }

    /// <summary>Only the default value is used: do not wait.</summary>
    public readonly struct Timeout
    {
    }

    public struct Float2
    {
        public float X;
        public float Y;

        public Float2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public readonly struct Microseconds32
    {
        public readonly int ValueUsec;

        public Microseconds32(int valueUsec) => ValueUsec = valueUsec;

        public static implicit operator Microseconds32(int valueUsec) => new Microseconds32(valueUsec);
    }

    public readonly struct Microseconds64
    {
        public readonly long ValueUsec;

        public Microseconds64(long valueUsec) => ValueUsec = valueUsec;

        public static readonly Microseconds64 Zero = new Microseconds64(0);

        public double TotalMilliseconds => ValueUsec / 1000.0;

        public static bool operator ==(Microseconds64 a, Microseconds64 b) => a.ValueUsec == b.ValueUsec;
        public static bool operator !=(Microseconds64 a, Microseconds64 b) => a.ValueUsec != b.ValueUsec;
        public override bool Equals(object obj) => obj is Microseconds64 other && other.ValueUsec == ValueUsec;
        public override int GetHashCode() => ValueUsec.GetHashCode();
    }

    public readonly struct Nanoseconds64
    {
        public readonly long ValueNsec;

        public Nanoseconds64(long valueNsec) => ValueNsec = valueNsec;

        public double TotalMilliseconds => ValueNsec / 1000000.0;
    }
}
