using System;
using System.Collections.Generic;
using cytaRia.Imaging;
using zalleLixMath;

internal interface IStatisticsSource
{
    StatisticalValue GetMinValue();
    StatisticalValue GetMaxValue();
    StatisticalValue GetMeanValue();
    int GetWidth();
    int GetHeight();
    int GetStride();
    int GetChannelCount();
    int[] GetHistogram();
}

internal interface IRawFrame : ICodec
{
    BitmapFormat GetFormat();
    bool IsCompressed();
    ByteArrayPair GetData();
    int GetStrideBytes();
    int GetRowCount();
    int GetBitDepth();
    IFrameMetadata GetMetadata();
    IStatisticsSource GetStatistics();
}

internal interface IImageDataHolder
{
    ByteArrayPair GetData();
}

internal interface IIndexedImage
{
    int GetIndex();
    ByteArrayPair GetImageData();
}

internal interface IImageCopier
{
    ByteArrayPair GetData();
    void Copy(byte[] source, byte[] destination);
}

internal interface IImageDrawer
{
    void Draw(SerializedData data, int x, int y);
    void DrawIndexed(SerializedData data, IReadOnlyList<int> indices);
    void DrawMapped(SerializedData data, Func<int, int> map, int count);
}

internal interface IConverterFactory
{
    IBitmapConverter CreateConverter(BitmapFormat format);
}

internal interface IConverterHost
{
    IBitmapEncoder GetConverter();
}

internal interface IBitmapConverter
{
    BitmapFormat GetTargetFormat();
    int Convert(byte[] source, int offset, int count, byte[] destination, out BitmapInfo info);
}

internal interface IBitmapEncoder
{
    int Encode(byte[] source, int offset, BitmapInfo info, int quality, byte[] destination);
    IntPtr GetOutputSize(BitmapInfo info);
    int Fill(int value, byte[] destination);
}

internal interface IRectangle
{
    int GetLeft();
    int GetTop();
    int GetRight();
    int GetBottom();
}

internal interface ICameraDevice
{
    int GetWidth();
    int GetHeight();
    string GetName();
    string GetDescription();
    IEnumerable<KeyValuePair<string, string>> GetAttributes();
    string GetSerialNumber();
    FrameData GetListener();
    void SetListener(FrameData listener);
    void AddStateChangedHandler(EventHandler handler);
    void RemoveStateChangedHandler(EventHandler handler);
    void SetReader(IFrameReader reader);
}

internal interface IBufferSink
{
    void Submit(byte[] buffer, bool isLast);
}
