using System;
using System.IO;
using System.Linq;

namespace ellaZa.Migration
{
    /// <summary>
    /// Represents the layout of old .Kinect file.
    /// </summary>
    [Serializable]
    public class VideoLayout
    {
        private const int DEFAULT_VIDEO_HEIGHT = 480;
        /// <summary>
        /// Depth layouts accept only tiles of exactly this size.
        /// </summary>
        private const int KINECT_WIDTH = 640;
        private const int KINECT_HEIGHT = 480;

        /// <summary>
        /// This mirrors Format == Raw, and OnDeserialized uses it to bring the two back in line.
        /// </summary>
        private bool isRaw;

        /// <summary>
        /// Gets a dummy layout. It is returned by <see cref="VideoLayout.GuessVideoLayout"/> when no other layout is applicable.
        /// </summary>
        public static readonly VideoLayout Dummy = new VideoLayout(VideoFormat.Color, 1, 1);

        /// <summary>
        /// Constructs <see cref="VideoLayout"/> with the specified parameters.
        /// </summary>
        /// <param name="format">The video format.</param>
        /// <param name="rowsCount">The count of rows.</param>
        /// <param name="columnsCount">The count of columns.</param>
        public VideoLayout(VideoFormat format, int rowsCount, int columnsCount)
            : this(format, rowsCount, columnsCount, rowsCount * columnsCount)
        {
        }

        /// <summary>
        /// Constructs <see cref="VideoLayout"/> with the specified parameters.
        /// </summary>
        /// <param name="format">The video format.</param>
        /// <param name="rowsCount">The count of rows.</param>
        /// <param name="columnsCount">The count of columns.</param>
        /// <param name="camerasCount">The count of actual cameras in this layout.</param>
        public VideoLayout(VideoFormat format, int rowsCount, int columnsCount, int camerasCount)
        {
            if (rowsCount < 1)
            {
                throw new ArgumentOutOfRangeException("rowsCount", rowsCount, "rowsCount must be > 0");
            }
            if (columnsCount < 1)
            {
                throw new ArgumentOutOfRangeException("columnsCount", columnsCount, "columnsCount must be > 0");
            }
            // Grid cells beyond camerasCount are left without a camera.
            if (camerasCount < 1 || camerasCount > columnsCount * rowsCount)
            {
                throw new ArgumentOutOfRangeException("camerasCount", camerasCount, "camerasCount must be between 1 and columnsCount * rowsCount");
            }
            this.format = format;
            this.rowsCount = rowsCount;
            this.columnsCount = columnsCount;
            this.camerasCount = camerasCount;
            this.isRaw = this.Format == VideoFormat.Raw;
        }

        private VideoFormat format;

        /// <summary>
        /// Gets the video format.
        /// </summary>
        public VideoFormat Format
        {
            get
            {
                return this.format;
            }
        }

        /// <summary>
        /// Gets a value that determines the format with depth info.
        /// </summary>
        public bool IsDepthVideo
        {
            get
            {
                return this.Format == VideoFormat.Depth || this.Format == VideoFormat.DepthAndRgb;
            }
        }

        private readonly int rowsCount;

        /// <summary>
        /// Gets the count of rows.
        /// </summary>
        public int RowsCount
        {
            get
            {
                return this.rowsCount;
            }
        }

        private readonly int columnsCount;

        /// <summary>
        /// Gets the count of columns.
        /// </summary>
        public int ColumnsCount
        {
            get
            {
                return this.columnsCount;
            }
        }

        private readonly int camerasCount;

        /// <summary>
        /// Gets the count of actual cameras in this layout.
        /// </summary>
        public int CamerasCount
        {
            get
            {
                return this.camerasCount;
            }
        }

        /// <summary>
        /// It is required to be called after deserialization of this class with <see cref="System.Xml.Serialization.XmlSerializer"/>.
        /// </summary>
        public void OnDeserialized()
        {
            // After this call, isRaw and Format agree: a set isRaw forces Raw, and a Raw format
            // sets isRaw.
            if (this.isRaw)
            {
                this.format = VideoFormat.Raw;
            }
            else
            {
                if (this.format == VideoFormat.Raw)
                {
                    this.isRaw = true;
                }
            }
        }

        /// <summary>
        /// Calculates the size of a camera frame in this layout.
        /// </summary>
        /// <param name="originalWidth">The original width of multi-camera video.</param>
        /// <param name="originalHeight">The original height of multi-camera video.</param>
        /// <param name="width">The calculated width of a camera frame.</param>
        /// <param name="height">The calculated height of a camera frame.</param>
        public void GetItemSize(int originalWidth, int originalHeight, out int width, out int height)
        {
            // A non-positive size yields a 0x0 item, which IsApplicableTo then rejects.
            if (originalWidth <= 0 || originalHeight <= 0)
            {
                width = 0;
                height = 0;
                return;
            }
            // Raw tiles hold a folded camera frame, so the item is half as high and twice as wide.
            // A 1280x960 frame in 1 row and 4 columns gives 320x960 tiles and 640x480 items.
            height = originalHeight / RowsCount;
            if (Format == VideoFormat.Raw)
            {
                height = height / 2;
            }

            width = originalWidth / ColumnsCount;
            if (Format == VideoFormat.Raw)
            {
                width = width * 2;
            }
        }

        /// <summary>
        /// Determines whether this layout is applicable to video with the specified dimensions.
        /// </summary>
        /// <param name="originalWidth">The original width of multi-camera video.</param>
        /// <param name="originalHeight">The original height of multi-camera video.</param>
        /// <returns><see langword="true"/> if this layout is applicable to video with the specified dimensions, <see langword="false"/> otherwise.</returns>
        public bool IsApplicableTo(int originalWidth, int originalHeight)
        {
            int itemWidth, itemHeight;
            this.GetItemSize(originalWidth, originalHeight, out itemWidth, out itemHeight);

            // This reverses GetItemSize. Any remainder lost in the integer division makes the
            // product differ, so only exact divisions pass: 1290 wide in 4 columns gives 322, and
            // 1288 is not 1290.
            var checkHeight = itemHeight * RowsCount;
            if (Format == VideoFormat.Raw)
            {
                checkHeight *= 2;
            }
            if (checkHeight != originalHeight)
            {
                return false;
            }

            var checkWidth = itemWidth * ColumnsCount;
            if (Format == VideoFormat.Raw)
            {
                checkWidth /= 2;
            }
            if (originalWidth != checkWidth)
            {
                return false;
            }

            if (this.IsDepthVideo)
            {
                // Depth tiles must match the Kinect frame size exactly.
                if (itemWidth != KINECT_WIDTH || itemHeight != KINECT_HEIGHT)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Guesses <see cref="VideoFormat"/> by the name of video file.
        /// </summary>
        /// <param name="videoName">The name of the video file to guess.</param>
        /// <returns>The guessed <see cref="VideoFormat"/></returns>
        public static VideoFormat GuessFormatByVideoName(string videoName)
        {
            if (videoName == null)
            {
                throw new ArgumentException("videoName");
            }
            var name = Path.GetFileNameWithoutExtension(videoName);
            // The suffix check is case-insensitive and uses the name without its extension, so
            // "take1_RAW.kinect" gives Raw.
            if (name.EndsWith("_raw", StringComparison.InvariantCultureIgnoreCase))
            {
                return VideoFormat.Raw;
            }
            return VideoFormat.Color;
        }

        /// <summary>
        /// Guesses <see cref="VideoLayout"/> by the name of video file, original dimensions of video and its first frame.
        /// </summary>
        /// <param name="videoName">The name of the video file to guess.</param>
        /// <param name="originalWidth">The original width of video.</param>
        /// <param name="originalHeight">The original height of video.</param>
        /// <param name="firstFrame">The first frame of video.</param>
        /// <returns>The guessed <see cref="VideoLayout"/></returns>
        public static VideoLayout GuessVideoLayout(string videoName, int originalWidth, int originalHeight, byte[] firstFrame)
        {
            if (videoName == null)
            {
                throw new ArgumentException("videoName");
            }
            if (originalWidth <= 0)
            {
                throw new ArgumentOutOfRangeException("originalWidth", originalWidth, "originalWidth must be > 0");
            }
            if (originalHeight <= 0)
            {
                throw new ArgumentOutOfRangeException("originalHeight", originalHeight, "originalHeight must be > 0");
            }
            if (firstFrame == null)
            {
                throw new ArgumentNullException("firstFrame");
            }
            // The frame must hold 4 bytes for every pixel.
            if (firstFrame.Length < originalHeight * originalWidth * 4)
            {
                throw new ArgumentException("firstFrame.Length should be at least " + (originalHeight * originalWidth * 4));
            }

            VideoLayout layout;
            bool isRaw = GuessFormatByVideoName(videoName) == VideoFormat.Raw;
            if (!isRaw)
            {
                // Without the name hint, raw needs exactly 960 rows, a width that is a multiple of
                // 320, and a grayscale first frame.
                isRaw = originalHeight == 960 && originalWidth % 320 == 0 &&
                    IsGrayScaleImage(originalWidth, originalHeight, firstFrame);
            }
            if (isRaw)
            {
                // Camera frames are taken as 4:3 and each tile is half a camera width. A 1280x960
                // frame gives 1 row, 640x480 cameras, 320-wide tiles and so 4 columns. Heights
                // above 960 give two rows.
                var rows = originalHeight <= 960 ? 1 : 2;
                var height = originalHeight / (rows * 2);
                var width = height * 4 / 3;
                var columns = originalWidth / (width / 2);
                layout = new VideoLayout(VideoFormat.Raw, rows, columns);
                // A raw guess that does not fit falls through to the depth and color checks.
                if (layout.IsApplicableTo(originalWidth, originalHeight))
                {
                    return layout;
                }
            }

            bool isDepth11BitWithRgb = false;
            // Depth needs exactly 480 rows and a width that is a multiple of 640, with one tile
            // per 640 columns in a single row.
            if (originalWidth % KINECT_WIDTH == 0 && originalHeight == KINECT_HEIGHT &&
                IsLikeDepth11bit(originalWidth, originalHeight, firstFrame, out isDepth11BitWithRgb))
            {
                layout = new VideoLayout(isDepth11BitWithRgb ? VideoFormat.DepthAndRgb : VideoFormat.Depth,
                    1, originalWidth / KINECT_WIDTH);
                if (layout.IsApplicableTo(originalWidth, originalHeight))
                {
                    return layout;
                }
            }

            var videoLayoutRows = originalHeight >= 960 ? 2 : 1;
            // Tiles are taken as 4:3, so this value is the tile width. A 2560x960 frame gives 2
            // rows, 640-wide tiles and 4 columns. Max keeps at least one column when the frame is
            // narrower than one tile.
            var videoHeight = originalHeight * 4 / (3 * videoLayoutRows);
            var cameraWidth = Math.Max(originalWidth / videoHeight, 1);
            layout = new VideoLayout(VideoFormat.Color, videoLayoutRows, cameraWidth);
            if (layout.IsApplicableTo(originalWidth, originalHeight))
            {
                return layout;
            }

            // Dummy is returned without an IsApplicableTo check.
            return Dummy;
        }

        private static bool IsGrayScaleImage(int width, int height, byte[] bytes)
        {
            var size = width * height * 4;
            var delta = 5;
            // The loop header's i++ plus the three increments in the body advance 4 bytes per
            // pixel, so the fourth byte is skipped.
            for (int i = 0; i < size; i++)
            {
                byte blue = bytes[i++];
                byte green = bytes[i++];
                byte red = bytes[i++];
                // A sum of pairwise channel gaps above 5 means color: (100,102,104) gives 2+4+2 =
                // 8. One such pixel ends the scan, while true needs every pixel to pass.
                if (Math.Abs(red - green) + Math.Abs(red - blue) + Math.Abs(green - blue) > delta)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Every pixel must have byte 1 at most 7, so bytes 0 and 1 together stay at or below
        /// 7*256+255 = 2047.
        /// </summary>
        private static bool IsLikeDepth11bit(int width, int height, byte[] bytes, out bool withRgb)
        {
            int i = 0;
            withRgb = false;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte Blue = bytes[i];
                    byte Green = bytes[i + 1];
                    byte Red = bytes[i + 2];

                    if (Green > 7)
                    {
                        return false;
                    }
                    // The last four pixels of every row must be exactly 255 and 7, which is the
                    // 2047 value.
                    if (x >= width - 4)
                    {
                        if (Blue != 255 || Green != 7)
                        {
                            return false;
                        }
                    }

                    // Any nonzero byte 2 marks the video as having color, but the scan continues
                    // for the other checks.
                    if (!withRgb && Red != 0)
                    {
                        withRgb = true;
                    }

                    i += 4;
                }
            }
            return true;
        }
    }
}
