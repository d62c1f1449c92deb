using Fluent;
using zalleLixDepthSensorCalibration;
using cytaRia;
using cytaRia.Imaging;
using zalleLixMath;
using cymeRo;
using cymeRo.Base;
using zalleLixSkeletonModels;
using raltaTra;
using ellaZa.Codecs;
using zensaNix;
using SharpDX.Direct3D11;
using SharpDX.Toolkit.Graphics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using MatchSpan = RepeatedRangeFinder.MatchSpan;

internal sealed class PairEventArgs : EventArgs
{
    private readonly string first;
    private readonly string second;

    public PairEventArgs(string first, string second)
    {
        this.first = first;
        this.second = second;
    }

    public string FirstText()
    {
        return first;
    }

    public string SecondText()
    {
        return second;
    }
}
internal sealed class FilterChain : IBitmapProcessor, IDisposable
{
    private readonly IBitmapProcessor[] processors;

    public FilterChain(IEnumerable<IBitmapProcessor> processors)
    {
        this.processors = processors.ToArray();
    }

    public void Dispose()
    {
        // Passed as object[] so the helper can dispose each element; the chain is expected to own
        // its processors.
        object[] items = processors;

        DisposableHelper.SafeDispose(items);
    }

    public BitmapFormat GetBitmapFormat()
    {
        // An empty chain has no output format and returns default; ProcessBitmap then hands the
        // input back unchanged.
        var last = processors.LastOrDefault();
        if (last == null)
            return default;

        return last.GetBitmapFormat();
    }

    public IBitmapInfoProvider ProcessBitmap(IBitmapInfoProvider bitmap)
    {
        var current = bitmap;

        // Order matters: each processor receives the previous one's output.
        foreach (var processor in processors)
        {
            current = processor.ProcessBitmap(current);
        }

        return current;
    }
}
internal sealed class BitmapFrameConverter : IBitmapSink, IFrameSink
{
    private IBitmapInfoProvider bitmapInfo;

    public void Submit(IBitmapInfoProvider sourceFrame)
    {
        // Takes a copy of the dimensions and format up front, so CreateBitmap does not depend on
        // the source frame afterwards.
        bitmapInfo = new BitmapInfoSource(
            sourceFrame.GetBitmapInfo().Width,
            sourceFrame.GetBitmapInfo().Height,
            sourceFrame.GetBitmapInfo().Format);

        sourceFrame.Subscribe(pixels =>
        {
            bitmapInfo.Subscribe(target =>
            {
                System.Buffer.BlockCopy(
                    pixels,
                    0,
                    target,
                    0,
                    sourceFrame.GetBitmapInfo().ImageSizeInBytes);
            });
        });
    }

    public System.Windows.Media.Imaging.WriteableBitmap CreateBitmap()
    {
        // Submit has to be called before this; otherwise there is no size or format to build from.
        if (bitmapInfo == null)
            throw new InvalidOperationException(EncryptedResourceLoader.GetString(382323059));

        var bitmap = new System.Windows.Media.Imaging.WriteableBitmap(
            bitmapInfo.GetBitmapInfo().Width,
            bitmapInfo.GetBitmapInfo().Height,
            96,
            96,
            PixelFormatMapper.ToPixelFormat(bitmapInfo.GetBitmapInfo().Format),
            null);
        var dirtyRect = new System.Windows.Int32Rect(
            0,
            0,
            bitmapInfo.GetBitmapInfo().Width,
            bitmapInfo.GetBitmapInfo().Height);

        bitmapInfo.Subscribe(pixels =>
        {
            var info = bitmapInfo.GetBitmapInfo();

            bitmap.WritePixels(dirtyRect, pixels, info.Stride, 0);
        });

        return bitmap;
    }
}
