namespace ellaZa.Migration
{
    /// <summary>
    /// Simple value type for representing rectangular area.
    /// </summary>
    public struct Rect
    {
        /// <summary>
        /// Represents an empty <see cref="Rect"/>.
        /// </summary>
        public static readonly Rect Empty;

        private readonly int x;
        private readonly int y;
        private readonly int width;
        private readonly int height;

        /// <summary>
        /// Gets X coordinate of the top-left corner.
        /// </summary>
        public int X
        {
            get { return x; }
        }

        /// <summary>
        /// Gets Y coordinate of the top-left corner.
        /// </summary>
        public int Y
        {
            get { return y; }
        }

        /// <summary>
        /// Gets the width.
        /// </summary>
        public int Width
        {
            get { return width; }
        }

        /// <summary>
        /// Gets the height.
        /// </summary>
        public int Height
        {
            get { return height; }
        }

        /// <summary>
        /// Gets a value that indicates that the current <see cref="Rect"/> is empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // Only a zero side counts as empty; negative sizes do not. Empty is the default
                // value with all fields zero, so it reports empty.
                return this.Width == 0 || this.Height == 0;
            }
        }

        /// <summary>
        /// Constructs <see cref="Rect"/>.
        /// </summary>
        public Rect(int x, int y, int width, int height)
        {
            // Values are stored as given, with no range checks against any frame.
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}
