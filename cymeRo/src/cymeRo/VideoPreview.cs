/*
 * Base class for a camera preview tile: an Image inside a Viewbox plus a TextBlock of statistics
 * for one VideoSource. A subclass pushes the pixel data into the Image. Create picks the subclass
 * from the first non-null buffer among RGBData and BayerData, and falls back to I420.
 * UpdatePreview queues UploadPreview on the dispatcher captured at construction. UploadPreview
 * uploads the bitmap and refreshes the text about once per second's worth of frames.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace cymeRo
{
    internal abstract class VideoPreview
    {
        #region Private Members

        delegate void NoArgsDelegate();

        /// <summary>
        /// Captured at construction so that uploads run on the thread that created Image and
        /// TextBlock.
        /// </summary>
        private Dispatcher dispatcher;
        Delegate previewDelegate;

        #endregion

        public readonly VideoSource VideoSource;

        public readonly Image Image;

        public readonly Viewbox Viewbox;

        public readonly TextBlock TextBlock;
        public string VideoInfoText;

        public static VideoPreview Create(VideoSource vs)
        {
            if (vs.RGBData != null)
                return new BGR24VideoPreview(vs);
            if (vs.BayerData != null)
                return new BayerPreviewHD(vs);

            return new I420VideoPreview(vs);
        }

        /// <summary>
        /// Create a matrix of preview boxed and information labels
        /// </summary>
        public VideoPreview(VideoSource videoSource)
        {
            VideoSource = videoSource;
            dispatcher = Dispatcher.CurrentDispatcher;
            previewDelegate = new NoArgsDelegate(UploadPreview);

            VideoInfoText = " \n \n ";

            TextBlock = new TextBlock();
            TextBlock.Text = VideoInfoText;

            Viewbox = new Viewbox();
            Image = new Image();
            Image.MaxWidth = VideoSource .CaptureWidth;
            Image.MaxHeight = VideoSource.CaptureHeight;
            // Nearest-neighbor scaling keeps camera pixels distinct, without blending, when the
            // Viewbox enlarges the image.
            RenderOptions.SetBitmapScalingMode(Image, BitmapScalingMode.NearestNeighbor);

            Viewbox.Child = Image;

            UpdateText();

            Image.ContextMenu = new ContextMenu();
            MenuItem copyMenuItem = new MenuItem();
            copyMenuItem.Header = "Copy to clipboard";
            copyMenuItem.Click += new RoutedEventHandler(copyMenuItem_Click);
            Image.ContextMenu.Items.Add(copyMenuItem);
        }

        void copyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Renders the Image at capture resolution at 96 DPI, so one bitmap pixel matches one
            // device-independent unit.
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(
                VideoSource.CaptureWidth, VideoSource.CaptureHeight, 96, 96, 
                PixelFormats.Pbgra32);
            renderTargetBitmap.Render(Image);

            Clipboard.SetImage(renderTargetBitmap);
        }

        protected abstract void UploadBitmaps();

        public void UpdatePreview()
        {
            // Queues the upload instead of running it, so the caller's thread never touches the
            // WPF objects directly. Each call adds one queued upload.
            dispatcher.BeginInvoke(previewDelegate, DispatcherPriority.Render);
        }

        void UploadPreview()
        {
            UploadBitmaps();

            int fps = (int)VideoSource.ActualFPS;
            if (fps <= 0)
                fps = 1;
            // Limits text refreshes to about one per second of frames. At 30 fps the text updates
            // every 30 frames. A rate below 1 is treated as 1, so the text updates every frame.
            if (VideoSource.LastFrameIndex - lastTextUpdateFrameIndex >= fps)
            {
                UpdateText();
                lastTextUpdateFrameIndex = VideoSource.LastFrameIndex;
            }
        }

        private long lastTextUpdateFrameIndex;

        private void UpdateText()
        {
            long droppedFrames = VideoSource.DroppedFrames;
            string droppedFramesComment = "(normal)";
            // Up to 10 dropped frames is normal, above 10 is tolerable, and above 30 is
            // problematic and shown in red.
            if (droppedFrames > 10)
                droppedFramesComment = "(tolerable)";
            if (droppedFrames > 30)
            {
                droppedFramesComment = "(problematic)";
                TextBlock.Foreground = Brushes.Red;
            }
            else
            {
                TextBlock.Foreground = Brushes.Black;
            }

            VideoInfoText = string.Format(
"Camera: {0} \n" +
"Actual FPS: {1:F2}  \n" +
"Dropped frames per minute: {2} {3}", 
                VideoSource.Name,
                VideoSource.ActualFPS,
                droppedFrames,
                droppedFramesComment
                );

            TextBlock.Text = VideoInfoText;
        }
    }
}
