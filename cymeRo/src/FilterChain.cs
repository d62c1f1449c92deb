/*
 * Passes a bitmap through a fixed sequence of processors, feeding each processor's output into the
 * next, and presents the whole sequence as one processor. The reported format is the last
 * processor's, and disposing the chain hands every processor to a shared disposal helper.
 */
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

internal sealed class FilterChain : IBitmapProcessor, IDisposable
{
    private readonly IBitmapProcessor[] processors;

    public FilterChain(IEnumerable<IBitmapProcessor> processors)
    {
        // ToArray takes a snapshot, so later changes to the source sequence don't alter the chain.
        this.processors = processors.ToArray();
    }

    public void Dispose()
    {
        object[] items = processors;

        DisposableHelper.SafeDispose(items);
    }

    public BitmapFormat GetBitmapFormat()
    {
        var last = processors.LastOrDefault();
        // An empty chain reports the default format.
        if (last == null)
            return default;

        return last.GetBitmapFormat();
    }

    public IBitmapInfoProvider ProcessBitmap(IBitmapInfoProvider bitmap)
    {
        var current = bitmap;

        // Order matters, since each step receives the previous result; with no processors the
        // input is returned unchanged.
        foreach (var processor in processors)
        {
            current = processor.ProcessBitmap(current);
        }

        return current;
    }
}
