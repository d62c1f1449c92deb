/*
 * Wraps video sources so that every member passes through to the wrapped source, while one extra
 * boolean property is stored in the wrapper itself. Depth sensors get a subclass that also
 * forwards the depth members, so the result still implements IDepthSensor. The wrapper subscribes
 * to the source's frame and status events in its constructor and re-raises them with itself as
 * sender, until DetachFromSource unsubscribes it. The extension methods read that boolean and add
 * or remove handlers for its changes. A separate adapter checks each submitted bitmap against a
 * panel channel's size and format before handing it to that channel.
 */
using System.Collections.Generic;
using System.Linq;

using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;

using zalleLixDepthSensorCalibration;

using zensaNix.VideoPanel;

internal static class VideoSourceExtensions
{
    /// <summary>
    /// All wrappers share this one instance. GetProperty, SetProperty and IsPropertyEnabled
    /// recognise it by reference comparison, so callers must pass this exact object and not an
    /// equal-looking property.
    /// </summary>
    public static readonly IBooleanProperty DefaultBooleanProperty = new BooleanProperty(EncryptedResourceLoader.GetString(382273519), false, null, PropertyUsage.Advanced);

    /// <summary>
    /// Wraps the <see cref="IVideoSource"/> in a forwarding source that adds <see cref="DefaultBooleanProperty"/>.
    /// </summary>
    public static IVideoSource ToWrappedSource(this IVideoSource _)
    {
        // Each call creates a new wrapper with its own subscriptions on the source's events. Those
        // subscriptions last until DetachFromSource is called on that wrapper.
        return _ as IDepthSensor is {} depthSensor
            ? new ForwardingDepthSensor(depthSensor)
            : new ForwardingVideoSource(_);
    }

    /// <summary>
    /// Detaches a wrapped depth sensor from the events of the source it wraps.
    /// </summary>
    public static void DetachFromSource(this IVideoSource _)
    {
        // Any forwarding wrapper, depth-aware or plain, is detached here; other sources are left
        // untouched.
        if (_ is not ForwardingVideoSource @this)
            return;

        // After this call the wrapper stops re-raising frames and status changes. Its own
        // subscriber lists are kept, so they simply receive nothing more.
        @this.DetachEvents();
    }

    /// <summary>
    /// Returns the value of <see cref="DefaultBooleanProperty"/> of a wrapped source, or false for any other source.
    /// </summary>
    public static bool GetWrappedBooleanValue(this IVideoSource _)
    {
        // A source that is not a wrapper, including null, matches only the discard arm and yields
        // false.
        return _ switch
        {
            ForwardingVideoSource @this => @this.GetBooleanValue(),
            _ => false,
        };
    }

    /// <summary>
    /// Adds a handler that is raised when <see cref="DefaultBooleanProperty"/> of a wrapped source is set.
    /// </summary>
    public static void AddPropertyChangedHandler(this IVideoSource _, System.EventHandler __action)
    {
        // Unlike GetWrappedBooleanValue, a non-wrapped or null source is an error here, because it
        // has no change event to attach to.
        if (_ is not ForwardingVideoSource @this)
            throw new System.InvalidOperationException();

        @this.AddPropertyChangedListener(__action);
    }

    /// <summary>
    /// Removes a handler that is raised when <see cref="DefaultBooleanProperty"/> of a wrapped source is set.
    /// </summary>
    public static void RemovePropertyChangedHandler(this IVideoSource _, System.EventHandler __action)
    {
        if (_ is not ForwardingVideoSource @this)
            throw new System.InvalidOperationException();

        @this.RemovePropertyChangedListener(__action);
    }

    /// <summary>
    /// Stores the same object that the base class holds as IVideoSource again under its depth type,
    /// so the depth members can forward without casts.
    /// </summary>
    private sealed class ForwardingDepthSensor : ForwardingVideoSource, IDepthSensor
    {
        private readonly IDepthSensor depthSensor;
        public ForwardingDepthSensor(IDepthSensor __depthSensor) : base(__depthSensor)
        {
            depthSensor = __depthSensor;
        }

        /// <summary>
        /// Each depth member reads the wrapped sensor at call time; nothing is cached in the
        /// wrapper.
        /// </summary>
        public bool RequiresSoloBackgroundEvaluation => this.depthSensor.RequiresSoloBackgroundEvaluation;
        public IDepthToCameraSpaceTable DepthToCameraSpaceTable => this.depthSensor.DepthToCameraSpaceTable;
        public IDepthToColorApproximation DepthToColorApproximation => this.depthSensor.DepthToColorApproximation;

        public void UpdateCoordinateMapping()
        {
            this.depthSensor.UpdateCoordinateMapping();
        }
    }

    /// <summary>
    /// Subclassed only by ForwardingDepthSensor. The extension methods match this base type, so
    /// they work for both kinds of wrapper.
    /// </summary>
    private class ForwardingVideoSource : IVideoSource
    {
        protected readonly IVideoSource wrappedSource;
        /// <summary>
        /// Volatile so that a value written by SetProperty on one thread is seen by GetBooleanValue
        /// or GetProperty on another thread without a lock.
        /// </summary>
        protected volatile bool booleanValue;
        private System.EventHandler propertyChanged;
        /// <summary>
        /// These lists are kept apart from the wrapped source's own events so that subscribers
        /// receive the wrapper, not the inner source, as sender.
        /// </summary>
        private System.EventHandler<FrameReadyArgs> primaryFrameReady;
        private System.EventHandler<FrameReadyArgs> secondaryFrameReady;
        private System.EventHandler statusChanged;
        public ForwardingVideoSource(IVideoSource __source)
        {
            wrappedSource = __source;
            // From here on the wrapped source holds references to this wrapper, which keep it
            // reachable and firing until DetachEvents runs.
            __source.PrimaryFrameReady += this.OnPrimaryFrameReady;
            __source.SecondaryFrameReady += this.OnSecondaryFrameReady;
            __source.StatusChanged += this.OnStatusChanged;
        }

        protected static readonly IEnumerable<IProperty> defaultProperties = new IProperty[]
        {
            VideoSourceExtensions.DefaultBooleanProperty,
        };

        public void DetachEvents()
        {
            this.wrappedSource.PrimaryFrameReady -= this.OnPrimaryFrameReady;
            this.wrappedSource.SecondaryFrameReady -= this.OnSecondaryFrameReady;
            this.wrappedSource.StatusChanged -= this.OnStatusChanged;
        }

        private void OnPrimaryFrameReady(object __sender, FrameReadyArgs __args)
        {
            // The field is copied into a local before the null check. A concurrent removal between
            // the check and the call therefore cannot lead to a null invocation.
            if (this.primaryFrameReady is not {} handler)
                return;

            handler(this, __args);
        }

        private void OnSecondaryFrameReady(object __sender, FrameReadyArgs __args)
        {
            if (this.secondaryFrameReady is not {} handler)
                return;

            handler(this, __args);
        }

        private void OnStatusChanged(object __sender, System.EventArgs __args)
        {
            if (this.statusChanged is not {} handler)
                return;

            handler(this, __args);
        }

        public bool GetBooleanValue()
        {
            return this.booleanValue;
        }

        public void AddPropertyChangedListener(System.EventHandler __value)
        {
            // Lock-free add: read the list, build the combined list, and let CompareExchange
            // install it only if the field still holds the value read. For example, A reads H1,
            // then B installs H1+H2; A's exchange returns H1+H2, which is not H1, so A retries on
            // top of H1+H2.
            var @new = this.propertyChanged;

            System.EventHandler @current;
            do
            {
                @current = @new;

                var __handler = @current + __value;

                @new = System.Threading.Interlocked.CompareExchange(
                    ref this.propertyChanged,
                    __handler,
                    @current);
            }
            while (@new != @current);
        }

        public void RemovePropertyChangedListener(System.EventHandler __value)
        {
            var @new = this.propertyChanged;

            System.EventHandler @current;
            do
            {
                @current = @new;

                // Removing a handler that is not in the list leaves the list unchanged. Removing
                // the last handler leaves null.
                var __handler = @current - __value;

                @new = System.Threading.Interlocked.CompareExchange(
                    ref this.propertyChanged,
                    __handler,
                    @current);
            }
            while (@new != @current);
        }

        public IEnumerable<VideoMode> SupportedModes => this.wrappedSource.SupportedModes;
        public VideoMode DefaultMode => this.wrappedSource.DefaultMode;
        public VideoMode CurrentMode => this.wrappedSource.CurrentMode;
        public VideoSourceStatus Status => this.wrappedSource.Status;
        public string? ErrorMessage => this.wrappedSource.ErrorMessage;

        public bool HasBuiltInPropertyDialog => this.wrappedSource.HasBuiltInPropertyDialog;
        public string ModelName => this.wrappedSource.ModelName;
        public string ModelImageResourceName => this.wrappedSource.ModelImageResourceName;
        public string? DevicePath => this.wrappedSource.DevicePath;

        public event System.EventHandler<FrameReadyArgs> PrimaryFrameReady
        {
            add
            {
                // Uses the same compare-and-retry loop as AddPropertyChangedListener, so
                // concurrent subscribers do not overwrite each other's changes.
                var @new = this.primaryFrameReady;

                System.EventHandler<FrameReadyArgs>? @current;
                do
                {
                    @current = @new;

                    // When the list is empty (null), Combine returns the added handler itself.
                    var value1 = (System.EventHandler<FrameReadyArgs>)System.Delegate.Combine(@current, value);

                    @new = System.Threading.Interlocked.CompareExchange(ref this.primaryFrameReady, value1, @current);
                }
                while (@new != @current);
            }
            remove
            {
                var @new = this.primaryFrameReady;

                System.EventHandler<FrameReadyArgs>? @current;
                do
                {
                    @current = @new;

                    // Remove takes out the last matching occurrence, so a handler added twice must
                    // be removed twice.
                    var value1 = (System.EventHandler<FrameReadyArgs>)System.Delegate.Remove(@current, value);

                    @new = System.Threading.Interlocked.CompareExchange(ref this.primaryFrameReady, value1, @current);
                }
                while (@new != @current);
            }
        }

        public event System.EventHandler<FrameReadyArgs> SecondaryFrameReady
        {
            add
            {
                var @new = this.secondaryFrameReady;

                System.EventHandler<FrameReadyArgs>? @current;
                do
                {
                    @current = @new;

                    var value1 = (System.EventHandler<FrameReadyArgs>)System.Delegate.Combine(@current, value);

                    @new = System.Threading.Interlocked.CompareExchange(ref this.secondaryFrameReady, value1, @current);
                }
                while (@new != @current);
            }
            remove
            {
                var @new = this.secondaryFrameReady;

                System.EventHandler<FrameReadyArgs>? @current;
                do
                {
                    @current = @new;

                    var value1 = (System.EventHandler<FrameReadyArgs>)System.Delegate.Remove(@current, value);

                    @new = System.Threading.Interlocked.CompareExchange(ref this.secondaryFrameReady, value1, @current);
                }
                while (@new != @current);
            }
        }

        public event System.EventHandler StatusChanged
        {
            add
            {
                var @new = this.statusChanged;

                System.EventHandler? @current;
                do
                {
                    @current = @new;

                    var value1 = (System.EventHandler)System.Delegate.Combine(@current, value);

                    @new = System.Threading.Interlocked.CompareExchange(ref this.statusChanged, value1, @current);
                }
                while (@new != @current);
            }
            remove
            {
                var @new = this.statusChanged;

                System.EventHandler? @current;
                do
                {
                    @current = @new;

                    var value1 = (System.EventHandler)System.Delegate.Remove(@current, value);

                    @new = System.Threading.Interlocked.CompareExchange(ref this.statusChanged, value1, @current);
                }
                while (@new != @current);
            }
        }

        /// <summary>
        /// The lifecycle calls forward unchanged; the wrapper keeps no mode or streaming state of
        /// its own.
        /// </summary>
        public bool Init(VideoMode __modeRequest) => this.wrappedSource.Init(__modeRequest);
        public void Deinit() => this.wrappedSource.Deinit();
        public bool StartStreaming() => this.wrappedSource.StartStreaming();
        public void StopStreaming() => this.wrappedSource.StopStreaming();

        public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor __channel) => this.wrappedSource.GetHorizontalFieldOfViewInDegrees(__channel);
        public double? GetVerticalFieldOfViewInDegrees (ChannelDescriptor __channel) => this.wrappedSource.GetVerticalFieldOfViewInDegrees(__channel);

        public bool ShowBuiltInPropertyDialog(System.IntPtr __parentWindow, int __left, int __top) => this.wrappedSource.ShowBuiltInPropertyDialog(__parentWindow, __left, __top);
        /// <summary>
        /// The added property is listed first, ahead of every property of the wrapped source.
        /// </summary>
        public IEnumerable<IProperty> AllProperties => defaultProperties.Concat(this.wrappedSource.AllProperties);

        /// <summary>
        /// The added property is answered from the local field as a boxed bool. Every other
        /// property is asked of the wrapped source.
        /// </summary>
        public object? GetProperty(IProperty __property) => __property == VideoSourceExtensions.DefaultBooleanProperty
            ? this.booleanValue : this.wrappedSource.GetProperty(__property);
        /// <summary>
        /// The added property is always reported as enabled, whatever the wrapped source says.
        /// </summary>
        public bool IsPropertyEnabled(IProperty __property) => __property == VideoSourceExtensions.DefaultBooleanProperty
            || this.wrappedSource.IsPropertyEnabled(__property);

        public bool SetProperty(IProperty __property, object? __value)
        {
            if (__property != VideoSourceExtensions.DefaultBooleanProperty)
                return this.wrappedSource.SetProperty(__property, __value);

            // A value that fails the cast returns false without changing the field and without
            // raising the event.
            if (!BooleanProperty.TryCastValue(__value, out var boolValue))
                return false;

            this.booleanValue = boolValue;
            // Raised on the setting thread after the field is stored, on every successful set,
            // even when the value is unchanged.
            this.propertyChanged?.Invoke(this, System.EventArgs.Empty);
            return true;
        }
    }
}

/// <summary>
/// Lets frame producers push bitmaps into a BitmapVideoPanelChannel, but only bitmaps that match
/// the channel's layout.
/// </summary>
internal sealed class BitmapPanelChannelAdapter : IBitmapSink, IFrameSink
{
    private readonly cytaRia.Imaging.BitmapInfo bitmapInfo;
    private readonly BitmapVideoPanelChannel channel;
    public BitmapPanelChannelAdapter(BitmapVideoPanelChannel __channel) {
        channel = __channel;
        // The expected layout is computed once, at construction. Later changes to the channel's
        // size or pixel format are not picked up.
        this.bitmapInfo = new cytaRia.Imaging.BitmapInfo
        {
            Width = __channel.ImageWidth,
            Height = __channel.ImageHeight,
            Format = PixelFormatMapper.ToBitmapFormat(__channel.PixelFormat),
        };
    }

    public void Submit(IBitmapInfoProvider __imageRef)
    {
        // Any image whose info differs from the one built in the constructor, by BitmapInfo's !=
        // operator, throws here instead of reaching the channel.
        if (__imageRef.GetBitmapInfo() != this.bitmapInfo)
            throw new System.InvalidOperationException(EncryptedResourceLoader.GetString(382323479));

        // Every accepted submission hands the channel a new ThreadSafeImageAdapter around the
        // given image.
        this.channel.SetImage(new ThreadSafeImageAdapter(__imageRef));
    }
}
