/// <summary>
/// Yuv422, Yuy2 and Yuyv share the value 1, so they compare equal.
/// </summary>
internal enum YuvFormat
{
    Unknown = 0,
    Yuv422 = 1,
    Yuy2 = 1,
    Yuyv = 1,
    I420 = 2
}
