/*
 * Identifies each frame codec with a short number, covering bitmap, Bayer, YUV, depth, gyro
 * quaternion, sound and skeleton data.
 */
namespace ellaZa.Codecs;

/// <summary>
/// Backed by short, and the values do not form one contiguous range, so refer to members by name
/// rather than by position.
/// </summary>
public enum CodecTypeId : short
{
    BitmapUncompressed = 0x9B,
    BitmapSubtractedBackgroundLzf = 0x9A,
    BitmapSubtractedBackgroundLz4 = 0x99,
    Jpeg = 0xA6,
    BayerUncompressed = 0xB1,
    BayerSubtractedBackgroundLzf = 0xB0,
    BayerSubtractedBackgroundLz4 = 0xAD,
    BayerJpeg = 0xAB,
    YuvUncompressed = 0x58,
    YuvSubtractedBackgroundLzf = 0xBB,
    YuvSubtractedBackgroundLz4 = 0xB7,
    DepthLzf = 0x12B,
    DepthSubtractedBackgroundLzf = 0x12A,
    DepthLz4 = 0x126,
    DepthSubtractedBackgroundLz4 = 0x125,
    GyroQuaternionUpsideDown = 0x1F5,
    GyroQuaternion = 0x1F6,
    SoundUncompressed = 0x12D,

    Skeleton = 0x191
}
