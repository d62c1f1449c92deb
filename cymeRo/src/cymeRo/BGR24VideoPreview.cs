/*
 * Shows frames from a VideoSource whose RGBData holds packed 24-bit BGR pixels: a WriteableBitmap
 * is created once at capture size, and each preview update overwrites its pixels.
 */
using System.Windows.Media.Imaging;

namespace cymeRo
{
    class BGR24VideoPreview : VideoPreview
    {
        readonly WriteableBitmap bgr24Bitmap;

        // Create a matrix of preview boxed and information labels
        public BGR24VideoPreview(VideoSource videoSource)
            : base(videoSource)
        {
            bgr24Bitmap = new WriteableBitmap(
                VideoSource.CaptureWidth, VideoSource.CaptureHeight, 96, 96,
                System.Windows.Media.PixelFormats.Bgr24, null);

            Image.Source = bgr24Bitmap;

            UpdatePreview();
        }

        protected override void UploadBitmaps()
        {
            // The stride is CaptureWidth*3 because each Bgr24 pixel takes three bytes. For
            // example, a width of 640 gives 1920 bytes per row.
            bgr24Bitmap.WritePixels(
                                            new System.Windows.Int32Rect(0, 0, VideoSource.CaptureWidth, VideoSource.CaptureHeight),
                                            VideoSource.RGBData,
                                            VideoSource.CaptureWidth*3, 0);
        }
    }
}
