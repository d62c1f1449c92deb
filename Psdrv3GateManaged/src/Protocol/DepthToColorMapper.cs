namespace Psdrv3GateManaged.Protocol
{
    /// <summary>
    /// Maps depth pixels (640x480) to the colour image by the camera's own registration data: a table
    /// of where each depth pixel lands at the reference distance, from the projection info's
    /// fixed-point polynomial, and an x shift by depth from the zero plane (the parallax between the
    /// IR and colour cameras).
    /// </summary>
    public sealed class DepthToColorMapper
    {
        private const int Width = 640;
        private const int Height = 480;
        private const int MaxMillimetres = 10000;

        /// <summary>
        /// The x values are fixed point with 8 fractional bits.
        /// </summary>
        private const int XScale = 256;

        private readonly int[] tableX = new int[Width * Height];
        private readonly int[] tableY = new int[Width * Height];
        private readonly int[] shiftX = new int[MaxMillimetres];
        private readonly int startLines;

        public DepthToColorMapper(ZeroPlaneInfo zeroPlaneInfo, DepthToColorProjectionInfo projectionInfo)
            : this(zeroPlaneInfo, projectionInfo, new PaddingInfo())
        {
        }

        public DepthToColorMapper(ZeroPlaneInfo zeroPlaneInfo, DepthToColorProjectionInfo projectionInfo, PaddingInfo paddingInfo)
        {
            this.startLines = paddingInfo.StartLines;

            // The depth image is half the 1280-pixel-wide sensor; the zero plane is in cm and mm.
            double pixelSize = 1.0 / (zeroPlaneInfo.ReferencePixelSize * 2 * 10);
            double colorToIrInPixels = zeroPlaneInfo.DcmosRcmosDist * pixelSize * 10;
            double referenceInPixels = zeroPlaneInfo.ReferenceDistance * pixelSize * 10;
            for (int mm = 1; mm < MaxMillimetres; mm++)
            {
                double depthInPixels = mm * pixelSize;
                this.shiftX[mm] = (int)((colorToIrInPixels * (depthInPixels - referenceInPixels) / depthInPixels + 0.375) * XScale);
            }

            FillTables(projectionInfo);
        }

        /// <summary>
        /// Steps the polynomial's fixed-point differences row by row and, within a row, column by
        /// column; the shifts sign-extend the packed start values.
        /// </summary>
        private void FillTables(DepthToColorProjectionInfo p)
        {
            int dX0 = (p.DxStart << 13) >> 4;
            int dY0 = (p.DyStart << 13) >> 4;
            int dXdX0 = (p.DxDxStart << 11) >> 3;
            int dXdY0 = (p.DxDyStart << 11) >> 3;
            int dYdX0 = (p.DyDxStart << 11) >> 3;
            int dYdY0 = (p.DyDyStart << 11) >> 3;
            int dXdXdX0 = (p.DxDxDxStart << 5) << 3;
            int dYdXdX0 = (p.DyDxDxStart << 5) << 3;
            int dYdXdY0 = (p.DyDxDyStart << 5) << 3;
            int dXdXdY0 = (p.DxDxDyStart << 5) << 3;
            int dYdYdX0 = (p.DyDyDxStart << 5) << 3;
            int dYdYdY0 = (p.DyDyDyStart << 5) << 3;

            for (int row = 0, i = 0; row < Height; row++)
            {
                dXdXdX0 += p.Cx;
                dXdX0 += dYdXdX0 >> 8;
                dYdXdX0 += p.Dx;
                dX0 += dYdX0 >> 6;
                dYdX0 += dYdYdX0 >> 8;
                dYdYdX0 += p.Bx;
                dXdY0 += dYdXdY0 >> 8;
                dYdXdY0 += p.Dy;
                dYdYdY0 += p.By;
                dYdY0 += dYdYdY0 >> 8;
                dY0 += dYdY0 >> 6;

                int x0 = dX0, xdX0 = dXdX0, xdXdX0 = dXdXdX0;
                int y0 = dY0, xdY0 = dXdY0, xdXdY0 = dXdXdY0;
                for (int col = 0; col < Width; col++, i++)
                {
                    // One pixel more in x and y than the polynomial gives.
                    this.tableX[i] = (int)((col + x0 / (double)(1 << 17) + 1) * XScale);
                    this.tableY[i] = (int)(row + y0 / (double)(1 << 17) + 1);

                    x0 += xdX0 >> 6;
                    xdX0 += xdXdX0 >> 8;
                    xdXdX0 += p.Ax;
                    y0 += xdY0 >> 6;
                    xdY0 += xdXdY0 >> 8;
                    xdXdY0 += p.Ay;
                }
            }
        }

        /// <summary>
        /// The colour image (640x480) starts the padding's start lines below the table's first row.
        /// </summary>
        public void Map(int depthX, int depthY, short depthInMm, out int colorX, out int colorY)
        {
            int i = depthY * Width + depthX;
            colorX = (this.tableX[i] + this.shiftX[depthInMm]) / XScale;
            colorY = this.tableY[i] - this.startLines;
        }

        /// <summary>
        /// Moves every pixel of a depth image (in mm, of any size) to its place in the colour image,
        /// at the same size; where two land on one place the nearer wins, where none lands it is 0.
        /// </summary>
        public void Apply(short[] depth, short[] registeredDepth, int width, int height)
        {
            System.Array.Clear(registeredDepth, 0, registeredDepth.Length);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    short mm = depth[y * width + x];
                    if (mm <= 0 || mm >= MaxMillimetres)
                        continue;

                    int colorX, colorY;
                    Map(x * Width / width, y * Height / height, mm, out colorX, out colorY);
                    if (colorX < 0 || colorY < 0 || colorX >= Width || colorY >= Height)
                        continue;

                    int target = colorY * height / Height * width + colorX * width / Width;
                    if (registeredDepth[target] == 0 || registeredDepth[target] > mm)
                        registeredDepth[target] = mm;
                }
            }
        }
    }
}
