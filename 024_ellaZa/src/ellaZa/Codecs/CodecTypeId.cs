using System.Runtime.InteropServices;

namespace ellaZa.Codecs
{
    [ComVisible(false)]
    public enum CodecTypeId : short
    {
        BitmapUncompressed = 155,
        BitmapSubtractedBackgroundLzf = 154,
        BitmapSubtractedBackgroundLz4 = 153,
        Jpeg = 166,
        BayerUncompressed = 177,
        BayerSubtractedBackgroundLzf = 176,
        BayerSubtractedBackgroundLz4 = 173,
        BayerJpeg = 171,
        YuvUncompressed = 88,
        YuvSubtractedBackgroundLzf = 187,
        YuvSubtractedBackgroundLz4 = 183,
        DepthLzf = 299,
        DepthSubtractedBackgroundLzf = 298,
        DepthLz4 = 294,
        DepthSubtractedBackgroundLz4 = 293,
        GyroQuaternionUpsideDown = 501,
        GyroQuaternion = 502,
        SoundUncompressed = 301,
        Skeleton = 401,
    }
}
