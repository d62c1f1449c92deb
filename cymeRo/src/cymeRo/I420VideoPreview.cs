/*
 * Displays a VideoSource's I420 frames in WPF by copying the Y, U and V planes into three
 * one-byte-per-pixel bitmaps, which a YUVEffect pixel shader combines into colour. The Y bitmap is
 * the image source, and the U and V bitmaps reach the shader as brushes. UploadBitmaps refreshes
 * all three from the shared I420Data buffer.
 */
using zalleLixImageLib;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace cymeRo
{
    class I420VideoPreview : VideoPreview
    {
        readonly WriteableBitmap YPlaneBitmap;
        readonly WriteableBitmap UPlaneBitmap;
        readonly WriteableBitmap VPlaneBitmap;
        Int32Rect lumaPlaneRect;
        Int32Rect chromaPlaneRect;
        byte[] lumaPlaneData;
        YUVEffect effect;

        public I420VideoPreview(VideoSource videoSource) : base(videoSource)
        {
            lumaPlaneRect = new Int32Rect(0, 0, (int)videoSource.CaptureWidth, (int)videoSource.CaptureHeight);
            // Keeps a reference to the source's I420Data array, whose first width*height bytes are
            // the luma plane.
            lumaPlaneData = videoSource.I420Data;
            // Chroma planes are half size in each direction; at 640x480 each is 320x240.
            chromaPlaneRect = new Int32Rect(0, 0, (int)videoSource.CaptureWidth / 2, (int)videoSource.CaptureHeight / 2);

            // empirically, copying to a GrayScale texture turns out to be faster for some reason - about 2-3ms on my PC
            YPlaneBitmap = new WriteableBitmap(lumaPlaneRect.Width, lumaPlaneRect.Height, 96, 96, PixelFormats.Gray8, null);
            UPlaneBitmap = new WriteableBitmap(chromaPlaneRect.Width, chromaPlaneRect.Height, 96, 96, PixelFormats.Gray8, null);
            VPlaneBitmap = new WriteableBitmap(chromaPlaneRect.Width, chromaPlaneRect.Height, 96, 96, PixelFormats.Gray8, null);

            // pixel shader compose of the Y plane, to which we apply U and V planes in a custom shader
            effect = new YUVEffect();
            effect.UPlane = new ImageBrush(UPlaneBitmap);
            effect.VPlane = new ImageBrush(VPlaneBitmap);

            Image.Source = this.YPlaneBitmap;
            Image.Effect = this.effect;

            UpdatePreview();
        }

        protected override void UploadBitmaps()
        {
            // With one byte per pixel, the stride equals the plane width.
            YPlaneBitmap.WritePixels(lumaPlaneRect, lumaPlaneData, lumaPlaneRect.Width, 0);
            // U starts right after the luma plane and V after U; at 640x480 that gives offsets
            // 307200 and 307200 + 76800 = 384000.
            UPlaneBitmap.WritePixels(chromaPlaneRect, VideoSource.I420Data, chromaPlaneRect.Width, (int)VideoSource.CaptureWidth * (int)VideoSource.CaptureHeight);
            VPlaneBitmap.WritePixels(chromaPlaneRect, VideoSource.I420Data, chromaPlaneRect.Width, (int)VideoSource.CaptureWidth * (int)VideoSource.CaptureHeight + chromaPlaneRect.Width * chromaPlaneRect.Height);
        }
    }
}
