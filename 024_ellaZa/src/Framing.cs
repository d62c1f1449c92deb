/*
 * Converts YUV camera frames, either YUYV 4:2:2 or I420, into one reusable bitmap with a fixed
 * output format. The constructor picks the conversion routine once from the frame format.
 * SetBuffer then runs that routine from an input buffer frame into the bitmap's buffer.
 */
using cytaRia.Imaging;
using System;


internal sealed class FrameConverter : IBitmapSource
{
    private const BitmapFormat OutputBitmapFormat = (BitmapFormat)34;

    private readonly int width;
    private readonly int height;
    private readonly int stride;
    private readonly ImageSource bitmap;
    private readonly Action<byte[], byte[]> convertFunction;

    public FrameConverter(IFrameMetadata streamer, YuvFormat frameFormat)
    {
        width = streamer.GetWidth();
        height = streamer.GetHeight();
        stride = streamer.GetStride();

        bitmap = new ImageSource(width, height, OutputBitmapFormat);

        // Only Yuv422 and I420 are accepted, so any other format fails here at construction rather
        // than on the first frame.
        if (frameFormat == YuvFormat.Yuv422)
        {
            convertFunction = ConvertYuyvToBgr;
        }
        else if (frameFormat == YuvFormat.I420)
        {
            convertFunction = ConvertI420ToBgr;
        }
        else
        {
            throw new NotSupportedException(String.Format("PreviewFrameRenderer doesn't know how to handle frame format {0}", frameFormat));
        }
    }

    public IBufferFrame GetBufferFrame()
    {
        // Each call builds a new buffer frame sized by the source stride.
        return new SharedFrameBuffer(stride);
    }

    public BitmapFormat BitmapFormat
    {
        get { return bitmap.GetBitmapInfo().Format; }
    }

    public IBitmapFrame GetBitmapFrame()
    {
        return bitmap;
    }

    public void SetBuffer(IBufferFrame image)
    {
        var inputBytes = image.GetBuffer();
        try
        {
            var outputBytes = bitmap.GetBuffer();
            // Nested finally blocks make both Unlock calls run even if the conversion throws,
            // releasing the output bitmap before the input image.
            try
            {
                convertFunction(inputBytes, outputBytes);
            }
            finally
            {
                bitmap.Unlock();
            }
        }
        finally
        {
            image.Unlock();
        }
    }

    private void ConvertYuyvToBgr(byte[] inpYuyv, byte[] outBgr)
    {
         // The converter is given the output format's bytes per pixel along with the frame width
         // and height, while the stride is not passed.
         ImageConverters.YuyvToBgr(inpYuyv, width, height, outBgr, BitmapFormat.BytesPerPixel());
    }

    private void ConvertI420ToBgr(byte[] inpI420, byte[] outBgr)
    {
         ImageConverters.I420ToBgr(inpI420, width, height, outBgr, BitmapFormat.BytesPerPixel());
    }
}
