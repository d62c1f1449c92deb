/*
 * Shows a bitmap video channel with a skeleton drawing laid over it, forwarding size, rotation,
 * pixel format, aspect ratio and screenshots to the wrapped bitmap channel. Bitmaps come in
 * through the adapter from GetChannelAdapter and skeleton frames through GetDrawingSource, and
 * CreateImageElement stacks the two visuals. Setting either image dimension resizes the overlay's
 * clip bounds to match.
 */
using zensaNix.VideoPanel;
using System;
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;


internal sealed class OverlayVideoChannel : VideoPanelChannelBase, IDisposable
{
    readonly zensaNix.VideoPanel.BitmapVideoPanelChannel bitmapChannel;
    BitmapPanelChannelAdapter bitmapChannelEvents;
    readonly SkeletonDrawing overlayDrawingAdapter;
    public OverlayVideoChannel()
    {
        bitmapChannel = new BitmapVideoPanelChannel();
        overlayDrawingAdapter = new SkeletonDrawing();
    }
    public void Dispose()
    {
        bitmapChannel.Dispose();
    }

    /// <summary>
    /// Each set, even to the same value, refreshes the overlay clip and raises change notices for
    /// ImageWidth and IsInvalid; ImageHeight behaves the same way.
    /// </summary>
    public int ImageWidth
    {
        get
        {
            return bitmapChannel.ImageWidth;
        }
        set
        {
            bitmapChannel.ImageWidth = value;
            UpdateOverlayPosition();
            this.RaisePropertyChanged("ImageWidth");
            this.RaisePropertyChanged("IsInvalid");
        }
    }
    protected override int Width { get { return ImageWidth; } }
    public int ImageHeight
    {
        get
        {
            return bitmapChannel.ImageHeight;
        }
        set
        {
            bitmapChannel.ImageHeight = value;
            UpdateOverlayPosition();
            this.RaisePropertyChanged("ImageHeight");
            this.RaisePropertyChanged("IsInvalid");
        }
    }
    protected override int Height { get { return ImageHeight; } }

    public override int RotationDegrees
    {
        get
        {
            return bitmapChannel.RotationDegrees;
        }
        set
        {
            // Unlike the size setters, rotation raises notices only when the value actually
            // changes.
            if (value != this.RotationDegrees)
            {
                bitmapChannel.RotationDegrees = value;
                this.RaisePropertyChanged("RotationDegrees");
                this.RaisePropertyChanged("IsInvalid");
            }
        }
    }
    public override double PreferredAspectRatio
    {
        get { return bitmapChannel.PreferredAspectRatio; }
    }
    public PixelFormat PixelFormat
    {
        get
        {
            return bitmapChannel.PixelFormat;
        }
        set
        {
            bitmapChannel.PixelFormat = value;
            this.RaisePropertyChanged("PixelFormat");
        }
    }



    #region APIs

    public override UIElement CreateImageElement()
    {
        var baseElement = bitmapChannel.CreateImageElement();
        var overlaying = new Image()
        {
            Source = new DrawingImage()
            {
                Drawing = overlayDrawingAdapter.GetDrawing()
            }
        };

        // Both elements go into one Grid cell, and the overlay is added second so it is drawn on
        // top of the bitmap.
        var grid = new Grid();
        grid.Children.Add(baseElement);
        grid.Children.Add(overlaying);

        return grid;
    }
    public IBitmapSink GetChannelAdapter()
    {
        // Created on the first call and then reused, so every caller feeds the same adapter.
        if (bitmapChannelEvents == null)
        {
            bitmapChannelEvents = new BitmapPanelChannelAdapter(bitmapChannel);
        }
        return bitmapChannelEvents;
    }
    public ISkeletonFrameSink GetDrawingSource() { return overlayDrawingAdapter; }
    /// <summary>
    /// Clips the overlay to a rectangle at the origin the size of the image, e.g. 0,0 to 640 by
    /// 480.
    /// </summary>
    void UpdateOverlayPosition()
    {
        var offset = new Point(0, 0);
        var size = new Size(this.ImageWidth, this.ImageHeight);

        overlayDrawingAdapter.SetClipBounds(new System.Windows.Rect(offset, size));
    }
    #endregion APIs

    #region Screenshotting support

    public override bool CanMakeScreenshots
    {
        get { return bitmapChannel.CanMakeScreenshots; }
    }
    public override BitmapSource MakeScreenshot()
    {
        return bitmapChannel.MakeScreenshot();
    }

    #endregion Screenshotting support
}
