namespace cytaRia.Imaging
{
    /// <summary>
    /// The luminance of each frame of a frame range.
    /// </summary>
    public class LuminanceData
    {
        /// <param name="beginFrame">The first frame of the range.</param>
        /// <param name="endFrame">The last frame of the range, included.</param>
        public LuminanceData(int beginFrame, int endFrame)
        {
            BeginFrame = beginFrame;
            LuminanceByFrame = new double[endFrame - beginFrame + 1];
        }

        public int BeginFrame { get; }

        public int FramesCount {
            get { return LuminanceByFrame.Length; }
        }

        /// <summary>
        /// Index 0 is BeginFrame.
        /// </summary>
        public double[] LuminanceByFrame { get; }

        public void Add(double luminance, int frame)
        {
            LuminanceByFrame[frame - BeginFrame] = luminance;
        }
    }
}
