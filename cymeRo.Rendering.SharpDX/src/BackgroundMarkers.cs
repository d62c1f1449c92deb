/*
 * Holds one marker value for each video format family: RGB, Bayer, YUYV and depth. Each marker is
 * immutable, and each can also be built implicitly from a raw value. For the byte-array forms,
 * null stays null and a wrong length throws InvalidCastException. The subtractors take the marker
 * that fits their format and reorder its channels for their shader.
 */
using System;

namespace cymeRo.Rendering.SharpDX
{
    public sealed class BackgroundMarkers
    {
        private readonly RgbMarker rgb;
        private readonly BayerMarker bayer;
        private readonly YuyvMarker yuyv;
        private readonly DepthMarker depth;

        public BackgroundMarkers(RgbMarker rgb, BayerMarker bayer, YuyvMarker yuyv, DepthMarker depth)
        {
            this.rgb = rgb;
            this.bayer = bayer;
            this.yuyv = yuyv;
            this.depth = depth;
        }

        /// <summary>
        /// Each accessor returns the marker that was passed to the constructor, which may be null.
        /// </summary>
        public RgbMarker Rgb => rgb;
        public BayerMarker Bayer => bayer;
        public YuyvMarker Yuyv => yuyv;
        public DepthMarker Depth => depth;

        /// <summary>
        /// One byte per colour channel, kept in R, G, B order whatever the frame's byte layout.
        /// </summary>
        public sealed class RgbMarker
        {
            public readonly byte R;
            public readonly byte G;
            public readonly byte B;

            public RgbMarker(byte r, byte g, byte b)
            {
                R = r;
                G = g;
                B = b;
            }

            /// <summary>
            /// Lets a three-byte array be assigned straight to a marker, e.g. new byte[] { 200, 10,
            /// 30 } gives R=200, G=10, B=30. An array of length 2 or 4 throws.
            /// </summary>
            public static implicit operator RgbMarker(byte[] value) {
                if (value == null) {
                    return null;
                }

                if (value.Length != 3) {
                    throw new InvalidCastException("Value should have exactly 3 elements.");
                }

                return new RgbMarker(value[0], value[1], value[2]);
            }
        }

        /// <summary>
        /// Holds one value per sample of a 2×2 Bayer cell. BayerBackgroundSubtractor reorders G1
        /// and G2 against R and B to match the mosaic layout.
        /// </summary>
        public sealed class BayerMarker
        {
            public readonly byte R;
            public readonly byte G1;
            public readonly byte G2;
            public readonly byte B;

            public BayerMarker(byte r, byte g1, byte g2, byte b)
            {
                R = r;
                G1 = g1;
                G2 = g2;
                B = b;
            }

            /// <summary>
            /// Elements map in order to R, G1, G2 and B. Any length other than 4 throws.
            /// </summary>
            public static implicit operator BayerMarker(byte[] value)
            {
                if (value == null) {
                    return null;
                }

                if (value.Length != 4) {
                    throw new InvalidCastException("Value should have exactly 4 elements.");
                }

                return new BayerMarker(value[0], value[1], value[2], value[3]);
            }
        }

        /// <summary>
        /// Holds the four bytes of a YUYV pair: two luma samples sharing one U and one V.
        /// </summary>
        public sealed class YuyvMarker
        {
            public readonly byte Y1;
            public readonly byte U;
            public readonly byte Y2;
            public readonly byte V;

            public YuyvMarker(byte y1, byte u, byte y2, byte v) {
                Y1 = y1;
                U = u;
                Y2 = y2;
                V = v;
            }

            /// <summary>
            /// Elements map in order to Y1, U, Y2 and V. Any length other than 4 throws.
            /// </summary>
            public static implicit operator YuyvMarker(byte[] value) {
                if (value == null) {
                    return null;
                }

                if (value.Length != 4) {
                    throw new InvalidCastException("Value should have exactly 4 elements.");
                }

                return new YuyvMarker(value[0], value[1], value[2], value[3]);
            }
        }

        public sealed class DepthMarker
        {
            public readonly ushort Depth;

            public DepthMarker(ushort depth)
            {
                Depth = depth;
            }

            /// <summary>
            /// Since ushort is a value type, this conversion always yields a marker and never null.
            /// </summary>
            public static implicit operator DepthMarker(ushort value)
            {
                return new DepthMarker(value);
            }
        }
    }
}
