namespace cytaRia.Imaging
{
    /// <summary>
    /// Measures the luminance of consecutive frames: the mean luma of all pixels (ITU-R BT.601
    /// weights) on a 16-bit scale, so an 8-bit level counts 256 and Gray16 values count as they are.
    /// </summary>
    public class LuminanceCalculator
    {
        readonly LuminanceData data;
        readonly int endFrame;
        readonly int pixelCount;
        readonly BitmapFormat format;
        readonly int bytesPerPixel;
        int nextFrame;

        /// <param name="beginFrame">The frame number of the first frame added.</param>
        /// <param name="endFrame">The last frame measured; frames added after it are not.</param>
        public LuminanceCalculator(int beginFrame, int endFrame, int width, int height, BitmapFormat format, int bytesPerPixel)
        {
            data = new LuminanceData(beginFrame, endFrame);
            this.endFrame = endFrame;
            pixelCount = width * height;
            this.format = format;
            this.bytesPerPixel = bytesPerPixel;
            nextFrame = beginFrame;
        }

        /// <summary>
        /// Measures the next frame, its pixels in the format given at construction.
        /// </summary>
        public void Add(byte[] frame)
        {
            if (nextFrame <= endFrame)
            {
                data.Add(Measure(frame), nextFrame);
            }
            nextFrame++;
        }

        public LuminanceData GetResult()
        {
            return data;
        }

        double Measure(byte[] frame)
        {
            long sum = 0;
            for (int i = 0, p = 0; i < pixelCount; i++, p += bytesPerPixel)
            {
                switch (format)
                {
                    case BitmapFormat.Gray8:
                        sum += frame[p] << 8;
                        break;
                    case BitmapFormat.Gray16:
                        sum += frame[p] | (frame[p + 1] << 8);
                        break;
                    case BitmapFormat.Rgb24:
                        sum += (299 * frame[p] + 587 * frame[p + 1] + 114 * frame[p + 2]) * 256 / 1000;
                        break;
                    default:
                        // Blue first: Bgr24, Bgr32, Bgra32.
                        sum += (114 * frame[p] + 587 * frame[p + 1] + 299 * frame[p + 2]) * 256 / 1000;
                        break;
                }
            }
            return (double)sum / pixelCount;
        }
    }
}
