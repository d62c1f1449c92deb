/*
 * Tracks a set of video sources and derives a cached TrackingState for each. At construction,
 * every source gets a primary frame provider and, if its mode has a secondary channel, a secondary
 * one, all created through one shared BackgroundAccumulatorFactory. Start resets the states and
 * subscribes to frame and skeleton events; while running, the handlers pass non-null frame data to
 * the matching provider. Stop unsubscribes. GetChannelStates pairs sources with rotations and
 * builds each state from the providers' background images. For depth sensors with a usable
 * camera-space table, it also detects a floor plane. Any skeleton frame with bodies sets a flag
 * that stays set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class VideoSourceTracker
{
    private sealed class ChannelPairFactory
    {
        /// <summary>
        /// One factory instance is shared by the channel pairs of all sources.
        /// </summary>
        public BackgroundAccumulatorFactory channelFactoryContext;

        internal Tuple<IFrameProvider, IFrameProvider> CreateChannelPairFor(cymeRo.Base.VideoSource.IVideoSource source)
        {
            return VideoSourceTracker.CreateChannelPair(source, this.channelFactoryContext);
        }
    }

    /// <summary>
    /// Holds stateless selector methods plus static fields that cache delegates to them, so each
    /// delegate is built on first use and reused afterwards.
    /// </summary>
    [Serializable]
    private sealed class DelegateCache
    {
        public static readonly VideoSourceTracker.DelegateCache Instance = new VideoSourceTracker.DelegateCache();

        public static Func<cymeRo.Base.VideoSource.IVideoSource, cymeRo.Base.VideoSource.IVideoSource> IdentityCache;

        public static Func<cymeRo.Base.VideoSource.IVideoSource, cymeRo.Base.VideoSource.IVideoSource> IdentityCache2;

        public static Func<cymeRo.Base.VideoSource.IVideoSource, TrackingState> DefaultStateCache;

        public static Func<cymeRo.Base.VideoSource.IVideoSource, zalleLixDepthSensorCalibration.VideoRotation, Pair2<cymeRo.Base.VideoSource.IVideoSource, zalleLixDepthSensorCalibration.VideoRotation>> PairFactoryCache;

        internal cymeRo.Base.VideoSource.IVideoSource Identity(cymeRo.Base.VideoSource.IVideoSource source)
        {
            return source;
        }

        internal cymeRo.Base.VideoSource.IVideoSource Identity2(cymeRo.Base.VideoSource.IVideoSource source)
        {
            return source;
        }

        internal TrackingState DefaultState(cymeRo.Base.VideoSource.IVideoSource source)
        {
            // Every source starts at TrackingState.Initial.
            return TrackingState.Initial;
        }

        internal Pair2<cymeRo.Base.VideoSource.IVideoSource, zalleLixDepthSensorCalibration.VideoRotation> CreatePair(cymeRo.Base.VideoSource.IVideoSource source, zalleLixDepthSensorCalibration.VideoRotation rotation)
        {
            return new Pair2<cymeRo.Base.VideoSource.IVideoSource, zalleLixDepthSensorCalibration.VideoRotation>(source, rotation);
        }
    }

    private readonly IEnumerable<cymeRo.Base.VideoSource.IVideoSource> sources;

    /// <summary>
    /// Volatile so that the flag written by Start and Stop is read fresh by event handlers, which
    /// check it before any work.
    /// </summary>
    private volatile bool isRunning;

    /// <summary>
    /// Item2 is null for a source whose mode had no secondary channel when the tracker was built.
    /// </summary>
    private readonly Dictionary<cymeRo.Base.VideoSource.IVideoSource, Tuple<IFrameProvider, IFrameProvider>> channels;

    private readonly Dictionary<cymeRo.Base.VideoSource.IVideoSource, TrackingState> states;

    /// <summary>
    /// Set by the skeleton handler and never cleared in this class.
    /// </summary>
    private bool hasBodyData;

    public IEnumerable<cymeRo.Base.VideoSource.IVideoSource> GetSources()
    {
        return this.sources;
    }

    public bool IsRunning
    {
        get
        {
            return this.isRunning;
        }
    }

    public VideoSourceTracker(IEnumerable<cymeRo.Base.VideoSource.IVideoSource> sources)
    {
        VideoSourceTracker.ChannelPairFactory factory = new VideoSourceTracker.ChannelPairFactory();
        this.sources = sources;
        factory.channelFactoryContext = new BackgroundAccumulatorFactory();
        // Providers are created eagerly, once per source, from the mode each source has now. A
        // source appearing twice in the sequence makes ToDictionary throw ArgumentException.
        this.channels = Enumerable.ToDictionary<cymeRo.Base.VideoSource.IVideoSource, cymeRo.Base.VideoSource.IVideoSource, Tuple<IFrameProvider, IFrameProvider>>(sources, VideoSourceTracker.DelegateCache.IdentityCache ?? (VideoSourceTracker.DelegateCache.IdentityCache = new Func<cymeRo.Base.VideoSource.IVideoSource, cymeRo.Base.VideoSource.IVideoSource>(VideoSourceTracker.DelegateCache.Instance.Identity)), new Func<cymeRo.Base.VideoSource.IVideoSource, Tuple<IFrameProvider, IFrameProvider>>(factory.CreateChannelPairFor));
        // Every source begins with TrackingState.Initial.
        this.states = Enumerable.ToDictionary<cymeRo.Base.VideoSource.IVideoSource, cymeRo.Base.VideoSource.IVideoSource, TrackingState>(sources, VideoSourceTracker.DelegateCache.IdentityCache2 ?? (VideoSourceTracker.DelegateCache.IdentityCache2 = new Func<cymeRo.Base.VideoSource.IVideoSource, cymeRo.Base.VideoSource.IVideoSource>(VideoSourceTracker.DelegateCache.Instance.Identity2)), VideoSourceTracker.DelegateCache.DefaultStateCache ?? (VideoSourceTracker.DelegateCache.DefaultStateCache = new Func<cymeRo.Base.VideoSource.IVideoSource, TrackingState>(VideoSourceTracker.DelegateCache.Instance.DefaultState)));
    }

    private static Tuple<IFrameProvider, IFrameProvider> CreateChannelPair(cymeRo.Base.VideoSource.IVideoSource source, BackgroundAccumulatorFactory context)
    {
        BackgroundAccumulatorFactory channelContext = context;
        IFrameProvider primary = channelContext.CreateByDescriptor(source.CurrentMode.PrimaryChannelDescriptor);
        IFrameProvider secondary;
        // Without a secondary descriptor, no secondary provider is created and the pair's second
        // item is null.
        if (source.CurrentMode.SecondaryChannelDescriptor == null)
        {
            secondary = null;
        }
        else
        {
            secondary = context.CreateByDescriptor(source.CurrentMode.SecondaryChannelDescriptor);
        }
        return new Tuple<IFrameProvider, IFrameProvider>(primary, secondary);
    }

    public void Start()
    {
        // The flag is raised before subscribing, so the handlers accept events as soon as they are
        // attached.
        this.isRunning = true;
        foreach (cymeRo.Base.VideoSource.IVideoSource current in this.sources)
        {
            // Resetting to Initial discards any state cached during an earlier run.
            this.states[current] = TrackingState.Initial;
            current.PrimaryFrameReady += new EventHandler<cymeRo.Base.VideoSource.FrameReadyArgs>(this.OnPrimaryFrameReady);
            // Secondary frames are subscribed only under the same descriptor check used when the
            // providers were built, so the secondary handler never meets a null provider.
            if (current.CurrentMode.SecondaryChannelDescriptor != null)
            {
                current.SecondaryFrameReady += new EventHandler<cymeRo.Base.VideoSource.FrameReadyArgs>(this.OnSecondaryFrameReady);
            }
            cymeRo.Base.Tracking.ISkeletonSource skeletonSource = current as cymeRo.Base.Tracking.ISkeletonSource;
            if (skeletonSource != null)
            {
                skeletonSource.SkeletonDataReady += new EventHandler<cymeRo.Base.Tracking.SkeletonDataReadyArgs>(this.OnSkeletonDataReady);
            }
        }
    }

    public void Stop()
    {
        foreach (cymeRo.Base.VideoSource.IVideoSource current in this.sources)
        {
            // Removal with a new delegate works because delegates compare equal when target and
            // method match.
            current.PrimaryFrameReady -= new EventHandler<cymeRo.Base.VideoSource.FrameReadyArgs>(this.OnPrimaryFrameReady);
            if (current.CurrentMode.SecondaryChannelDescriptor != null)
            {
                current.SecondaryFrameReady -= new EventHandler<cymeRo.Base.VideoSource.FrameReadyArgs>(this.OnSecondaryFrameReady);
            }
            cymeRo.Base.Tracking.ISkeletonSource skeletonSource = current as cymeRo.Base.Tracking.ISkeletonSource;
            if (skeletonSource != null)
            {
                skeletonSource.SkeletonDataReady -= new EventHandler<cymeRo.Base.Tracking.SkeletonDataReadyArgs>(this.OnSkeletonDataReady);
            }
        }
        // The flag is cleared only after unsubscribing; events already in flight still see it and
        // return early.
        this.isRunning = false;
    }

    public IReadOnlyList<TrackingState> GetChannelStates(IEnumerable<cymeRo.Base.VideoSource.IVideoSource> sources, IEnumerable<zalleLixDepthSensorCalibration.VideoRotation> rotations)
    {
        IEnumerable<cymeRo.Base.VideoSource.IVideoSource> sourceItems = sources;
        IEnumerable<zalleLixDepthSensorCalibration.VideoRotation> rotationItems = rotations;
        Func<cymeRo.Base.VideoSource.IVideoSource, zalleLixDepthSensorCalibration.VideoRotation, Pair2<cymeRo.Base.VideoSource.IVideoSource, zalleLixDepthSensorCalibration.VideoRotation>> pairFactory;
        if ((pairFactory = VideoSourceTracker.DelegateCache.PairFactoryCache) == null)
        {
            pairFactory = (VideoSourceTracker.DelegateCache.PairFactoryCache = new Func<cymeRo.Base.VideoSource.IVideoSource, zalleLixDepthSensorCalibration.VideoRotation, Pair2<cymeRo.Base.VideoSource.IVideoSource, zalleLixDepthSensorCalibration.VideoRotation>>(VideoSourceTracker.DelegateCache.Instance.CreatePair));
        }
        // Zip stops at the shorter sequence, so 3 sources with 2 rotations yield 2 states. ToList
        // runs every state computation before returning.
        return Enumerable.ToList<TrackingState>(Enumerable.Select<Pair2<cymeRo.Base.VideoSource.IVideoSource, zalleLixDepthSensorCalibration.VideoRotation>, TrackingState>(Enumerable.Zip<cymeRo.Base.VideoSource.IVideoSource, zalleLixDepthSensorCalibration.VideoRotation, Pair2<cymeRo.Base.VideoSource.IVideoSource, zalleLixDepthSensorCalibration.VideoRotation>>(sourceItems, rotationItems, pairFactory), new Func<Pair2<cymeRo.Base.VideoSource.IVideoSource, zalleLixDepthSensorCalibration.VideoRotation>, TrackingState>(this.GetChannelStateForPair)));
    }

    private void OnPrimaryFrameReady(object sender, cymeRo.Base.VideoSource.FrameReadyArgs e)
    {
        if (!this.isRunning)
        {
            return;
        }
        // The sender is used as the dictionary key, so it must be one of the sources given to the
        // constructor, or the lookup throws KeyNotFoundException.
        cymeRo.Base.VideoSource.IVideoSource key = (cymeRo.Base.VideoSource.IVideoSource)sender;
        // Events without data are ignored.
        if (e.DataOrNull != null)
        {
            this.channels[key].Item1.ProcessFrame(e.DataOrNull);
        }
    }

    private void OnSecondaryFrameReady(object sender, cymeRo.Base.VideoSource.FrameReadyArgs e)
    {
        if (!this.isRunning)
        {
            return;
        }
        cymeRo.Base.VideoSource.IVideoSource key = (cymeRo.Base.VideoSource.IVideoSource)sender;
        if (e.DataOrNull != null)
        {
            // The secondary provider exists here because this handler is attached only for sources
            // with a secondary descriptor.
            this.channels[key].Item2.ProcessFrame(e.DataOrNull);
        }
    }

    private void OnSkeletonDataReady(object sender, cymeRo.Base.Tracking.SkeletonDataReadyArgs e)
    {
        // After the first frame with bodies, later events return at once and the flag never goes
        // back.
        if (!this.isRunning || this.hasBodyData)
        {
            return;
        }
        if (e.SkeletonFrame != null)
        {
            if (e.SkeletonFrame.BodyCount > 0)
            {
                this.hasBodyData = true;
            }
        }
    }

    private TrackingState GetChannelState(cymeRo.Base.VideoSource.IVideoSource source, zalleLixDepthSensorCalibration.VideoRotation rotation)
    {
        TrackingState state = this.states[source];
        // A cached state is returned unless both of its backgrounds are empty, so a state with any
        // background is computed once per run.
        if (!state.AreBothEmpty())
        {
            return state;
        }
        Tuple<IFrameProvider, IFrameProvider> channelPair = this.channels[source];
        PixelBufferPair primaryBackground = PixelBufferPair.Empty;
        FloorPointResult floorResult = FloorPointResult.Ok;
        zalleLixMath.Plane? floorPlane = null;
        if (channelPair.Item1 != null)
        {
            // Floor detection runs only when this background is non-empty and the source is a
            // depth sensor.
            primaryBackground = channelPair.Item1.GetBackgroundImage();
            if (!primaryBackground.IsEmpty() && source is cymeRo.Base.VideoSource.IDepthSensor)
            {
                cymeRo.Base.VideoSource.IDepthSensor depthSensor = (cymeRo.Base.VideoSource.IDepthSensor)source;
                // The sensor's own table is used first; if it is null, a table is built from the
                // field of view. When neither exists, detection is skipped, the result stays Ok
                // and the plane stays null.
                zalleLixDepthSensorCalibration.IDepthToCameraSpaceTable depthToCameraSpaceTable = depthSensor.DepthToCameraSpaceTable ?? VideoSourceTracker.CreateDepthTable(depthSensor);
                if (depthToCameraSpaceTable != null)
                {
                    FloorPlaneDetector detector = new FloorPlaneDetector(depthToCameraSpaceTable, rotation);
                    zalleLixMath.Plane plane;
                    floorResult = detector.ProcessDepthFrame(primaryBackground, out plane);
                    // The plane is stored whatever result ProcessDepthFrame returned.
                    floorPlane = new zalleLixMath.Plane?(plane);
                }
            }
        }
        PixelBufferPair secondaryBackground = PixelBufferPair.Empty;
        if (channelPair.Item2 != null)
        {
            secondaryBackground = channelPair.Item2.GetBackgroundImage();
        }
        // The same floor result fills both result positions of the state.
        state = new TrackingState(primaryBackground, floorResult, secondaryBackground, floorResult, floorPlane);
        // The new state is cached, so later calls return it unless both backgrounds are empty.
        this.states[source] = state;
        return state;
    }

    private static zalleLixDepthSensorCalibration.IDepthToCameraSpaceTable CreateDepthTable(cymeRo.Base.VideoSource.IDepthSensor sensor)
    {
        cymeRo.Base.VideoSource.ChannelDescriptor primaryChannelDescriptor = sensor.CurrentMode.PrimaryChannelDescriptor;
        double? horizontalFieldOfViewInDegrees = sensor.GetHorizontalFieldOfViewInDegrees(primaryChannelDescriptor);
        double? verticalFieldOfViewInDegrees = sensor.GetVerticalFieldOfViewInDegrees(primaryChannelDescriptor);
        // Both angles are needed to build a table; if either is missing, the caller skips floor
        // detection.
        if (!horizontalFieldOfViewInDegrees.HasValue || !verticalFieldOfViewInDegrees.HasValue)
        {
            return null;
        }
        // The table is sized by the primary channel's resolution.
        return new zalleLixDepthSensorCalibration.DepthToCameraSpaceTable(primaryChannelDescriptor.Resolution.Width, primaryChannelDescriptor.Resolution.Height, horizontalFieldOfViewInDegrees.Value, verticalFieldOfViewInDegrees.Value);
    }

    public bool HasBodyData()
    {
        return this.hasBodyData;
    }

    private TrackingState GetChannelStateForPair(Pair2<cymeRo.Base.VideoSource.IVideoSource, zalleLixDepthSensorCalibration.VideoRotation> pair)
    {
        // Unpacks a zipped pair so GetChannelState can be used as the Select projection.
        return this.GetChannelState(pair.GetFirst(), pair.GetSecond());
    }
}
