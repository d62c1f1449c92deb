/*
 * Declares internal contracts and small data types for the rest of the program. The interfaces
 * cover measurement, byte, frame, bitmap, video and device sources, block transforms, state
 * holders, and release and refresh hooks. There are also plain data holders and a result enum.
 * Nothing here has behavior: each interface only fixes member signatures for its implementers.
 * Several interfaces extend others, so an implementer of a derived one, such as IChildrenProvider
 * or IStreamSession2, must also supply every member of its base chain, including IDisposable where
 * it appears.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;

internal interface IMeasurementSource
{
    int GetSampleCount();
    byte[] GetData();
    long GetTimestamp();
}

internal interface IByteStream : IDisposable
{
    int GetLength();
    /// <summary>
    /// The byte comes back through an out parameter, so every implementation must assign value on
    /// each path, even when nothing could be read, because the method returns no success flag.
    /// </summary>
    void TryReadByte(int index, out byte value);
    /// <summary>
    /// value is passed by ref, so an implementation can read the caller's variable and also
    /// overwrite it.
    /// </summary>
    void WriteByte(int index, ref byte value);
    void Flush();
    /// <summary>
    /// The returned clone is itself an IByteStream, and so IDisposable, with its own Dispose.
    /// </summary>
    IByteStream Clone();
}

internal abstract class ByteProvider
{
    public abstract byte ReadNextByte();
}

/// <summary>
/// Fields are public and unchecked, so nothing here keeps Offset and Length within the size of
/// Bytes; readers must check the range themselves.
/// </summary>
internal sealed class TimestampedBuffer
{
    public byte[] Bytes;
    public int Offset;
    public int Length;
    public DateTime Timestamp;
}

internal interface IRandomFiller
{
    int GetBlockSize();
    int GetKeySize();
    /// <summary>
    /// The caller supplies the RandomNumberGenerator on each call, together with separate offsets
    /// into the input and output arrays; the result is an int count.
    /// </summary>
    int FillRandom(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, RandomNumberGenerator random);
}

/// <summary>
/// IntVector2 is a mutable struct, so assigning it copies X and Y, and changing the copy leaves the
/// original unchanged.
/// </summary>
internal struct IntVector2
{
    public int X;
    public int Y;
}

internal interface IOptionalCountSource : IVideoSource2
{
    /// <summary>
    /// Gives the JPEG quality, 1 to 100; null means none is set.
    /// </summary>
    int? GetQuality();
}

internal interface IChildrenProvider : IRawDataProvider
{
    IReadOnlyList<IRawDataProvider> GetChildren();
}

internal struct Triangle
{
    public zalleLixMath.Vector3d Vertex1;
    public zalleLixMath.Vector3d Vertex2;
    public zalleLixMath.Vector3d Vertex3;
}

internal interface IVideoScreenHost
{
    cymeRo.Base.VideoSource.IVideoSource GetVideoSource();
    zensaNix.VideoPanel.VideoPanelScreen Screen { get; }
    cymeRo.Base.Statistics.IVideoSourceStatistics Statistics { get; }
}

internal interface IRefreshable2
{
    void Refresh();
}

internal interface ISequenceProvider
{
    IStateHolder GetStateHolder();
}

internal interface IGenericSequence<T> : ISequenceProvider
{
    IValueProvider<T> GetEnumerator();
}

internal interface ICalibratable
{
    bool IsReady();
    bool IsCalibrated { get; }
    int GetBufferSize();
    string GetCalibrationInformation();
}

internal interface IDeviceInfo
{
    string DeviceModel { get; }
    string GetDeviceName();
    IEnumerable<KeyValuePair<string, string>> DeviceProperties { get; }
}

internal interface IFrameSource : IDisposable
{
    IRecordingInfo GetRecordingInfo();
    IFrameListProvider GetFrameReader();
    int FrameCount { get; }
    DateTime GetCaptureTime();
    ITimedDataReader GetFrameData();
    bool IsFrameAvailable(int frameIndex);
    bool IsOpen();
    bool IsRecording();
}

internal interface IStreamSession2 : IReleasable, IDisposable
{
    void Initialize();
    void Stop();
}

internal interface IBitmapFormatProvider : IVideoSource2
{
    cytaRia.Imaging.BitmapFormat GetBitmapFormat();
}

internal interface IFrameSourceInfo : IRawDataProvider
{
    SensorType GetFrameInfo();
    IReadOnlyList<ISensorCodeProvider> GetFrameList();
}

internal interface IStateHolder
{
    bool IsValid();
    object GetValue();
    void Reset();
}

internal interface IBitmapSink : IFrameSink
{
    void Submit(IBitmapInfoProvider bitmap);
}

internal interface ITransformBlock
{
    int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);
    /// <summary>
    /// Both methods have the same shape as ICryptoTransform's TransformBlock and
    /// TransformFinalBlock in System.Security.Cryptography.
    /// </summary>
    int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);
}

internal interface IReleasable : IDisposable
{
    void Release();
}

internal interface IBitmapInfoProvider : IFrameBuffer
{
    cytaRia.Imaging.BitmapInfo GetBitmapInfo();
}

internal interface ITextureFilter2
{
    SharpDX.Toolkit.Graphics.Texture2DBase Apply(SharpDX.Toolkit.Graphics.Texture2DBase texture, int level);
}

/// <summary>
/// Ok is explicitly 0, so it is also the value of a default or uninitialised FloorPointResult.
/// </summary>
internal enum FloorPointResult : int
{
    Ok = 0,
    NotEnoughFloorPoints = 1,
}
