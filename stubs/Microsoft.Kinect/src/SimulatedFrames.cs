// Part of the Microsoft.Kinect stand-in (not an SDK type): the pictures of the simulated sensor, a depth gradient and
// colour bars that both move a step each frame.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Kinect
{
    internal static class SimulatedFrames
    {
        /// <summary>
        /// White, yellow, cyan, green, magenta, red, blue, black, as R, G, B.
        /// </summary>
        private static readonly byte[][] Bars =
        {
            new byte[] { 235, 235, 235 }, new byte[] { 235, 235, 16 }, new byte[] { 16, 235, 235 }, new byte[] { 16, 235, 16 },
            new byte[] { 235, 16, 235 }, new byte[] { 235, 16, 16 }, new byte[] { 16, 16, 235 }, new byte[] { 16, 16, 16 },
        };

        /// <summary>
        /// Depth in millimetres, 500 to 4499, rising across the width and moving 40 mm a frame.
        /// </summary>
        public static int Depth(int x, int width, long frameNumber)
        {
            return 500 + (int)((x * 4000L / width + frameNumber * 40) % 4000);
        }

        /// <summary>
        /// Eight colour bars across the width, moving 8 pixels a frame.
        /// </summary>
        public static byte[] Rgb(int x, int width, long frameNumber)
        {
            return Bars[(int)((x + frameNumber * 8) % width * 8 / width)];
        }

        /// <summary>
        /// Fills the destination with the two rows in turn, as many whole rows as size bytes hold.
        /// </summary>
        public static void CopyRows(byte[] evenRow, byte[] oddRow, IntPtr destination, long size)
        {
            for (long offset = 0, r = 0; offset + evenRow.Length <= size; offset += evenRow.Length, r++)
                Marshal.Copy(r % 2 == 0 ? evenRow : oddRow, 0, new IntPtr(destination.ToInt64() + offset), evenRow.Length);
        }
    }
}
