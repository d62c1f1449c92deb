/*
 * Holds the state of one recorded video source for a view: its frame reader, depth and color
 * channels, background images, sync-frame text, detected flashes, rotation, conversion progress
 * and the attached video panel screen. Setters go through SetPropertyValue and also notify the
 * computed properties that depend on them. The OnPropertyChanged override adds further cascades: a
 * CameraIndex change reruns flash detection, and a DepthChannel or CameraParameters change
 * refreshes the converted-without-parameters flag. Rotation reaches the screen both when it
 * changes and when a screen is attached. Dispose releases the cancellation source, the screen and
 * the reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using zalleLixDepthSensorCalibration;
using cymeRo.CameraCalibration;
using cymeRo.ViewModel;
using zensaNix;
using zensaNix.VideoPanel;

internal sealed class VideoSourceViewModel : ViewModelBase, IScreenControlsDataContextProvider, IDisposable
{
    public void Dispose()
    {
        // The screen and reader fields are then cleared directly rather than through their
        // properties, so no change notifications are raised.
        ApplicationHelpers.DisposeAll(new IDisposable[] { ConvertCancellationSource, mVideoPanelScreen, mReader });
        mVideoPanelScreen = null;
        mReader = null;
    }

    private string mFileName;
    public string FileName { get => mFileName; set => SetPropertyValue(value, ref mFileName, nameof(FileName)); }

    private IFrameSource mReader;
    /// <summary>
    /// FramesPerSecond is derived from the reader, so it is notified together with Reader.
    /// </summary>
    public IFrameSource Reader { get => mReader; set => SetPropertyValue(value, ref mReader, nameof(Reader), nameof(FramesPerSecond)); }

    /// <summary>
    /// Null when no reader is set.
    /// </summary>
    public double? FramesPerSecond => Reader?.GetRecordingInfo().FramesPerSecond;

    public bool IsVideoConverted => Reader?.GetRecordingInfo().GetSettings() == CaptureOptions.Converted;

    public void SetChannels(IReadOnlyList<UndistortedFrameSource> aChannels)
    {
        // Channels are split on HasAgvSettings, and only the first channel of each kind is kept. A
        // null list sets both slots to null.
        DepthChannel = aChannels?.FirstOrDefault(r => r.HasAgvSettings());
        ColorChannel = aChannels?.FirstOrDefault(r => !r.HasAgvSettings());
    }

    /// <summary>
    /// Information about Depth Channel, if present
    /// </summary>
    private UndistortedFrameSource mDepthChannel;
    public UndistortedFrameSource DepthChannel
    {
        get => mDepthChannel;
        private set
        {
            // Captured before the assignment so that rotation and resolution are set only when the
            // slot goes from empty to filled. Replacing one channel with another leaves them
            // untouched. When SetChannels fills both empty slots, the color channel is assigned
            // second, so its rotation wins.
            bool isFirstChannel = mDepthChannel == null;
            if (SetPropertyValue(value, ref mDepthChannel, nameof(DepthChannel), nameof(HasDepthChannel), nameof(HasVideoChannels)) && value != null && isFirstChannel)
            {
                VideoRotation = value.GetRotation2();
                UpdateResolution();
            }
        }
    }

    public bool HasDepthChannel => DepthChannel != null;

    /// <summary>
    /// Information about Color Channel, if present
    /// </summary>
    private UndistortedFrameSource mColorChannel;
    public UndistortedFrameSource ColorChannel
    {
        get => mColorChannel;
        private set
        {
            bool isFirstChannel = mColorChannel == null;
            if (SetPropertyValue(value, ref mColorChannel, nameof(ColorChannel), nameof(HasColorChannel), nameof(HasVideoChannels)) && value != null && isFirstChannel)
            {
                VideoRotation = value.GetRotation2();
                UpdateResolution();
            }
        }
    }

    public bool HasColorChannel => ColorChannel != null;

    /// <summary>
    /// Returns true if any video channel is available
    /// </summary>
    public bool HasVideoChannels => HasDepthChannel || HasColorChannel;

    private string mResolution;
    public string Resolution { get => mResolution; private set => SetPropertyValue(value, ref mResolution, nameof(Resolution)); }

    /// <summary>
    /// Builds one formatted entry per present channel from its settings width and height and joins
    /// them with the separator. For example, a depth and a color channel give two entries, in that
    /// order. No channels gives null instead of an empty string.
    /// </summary>
    private void UpdateResolution()
    {
        var parts = new List<string>();
        if (HasDepthChannel)
        {
            parts.Add(string.Format(StringsAndSuch.VideoFileInfo_Depth, DepthChannel.GetSettingsWidth(), DepthChannel.GetSettingsHeight()));
        }
        if (HasColorChannel)
        {
            parts.Add(string.Format(StringsAndSuch.VideoFileInfo_Color, ColorChannel.GetSettingsWidth(), ColorChannel.GetSettingsHeight()));
        }
        Resolution = parts.Count > 0 ? string.Join(StringsAndSuch.VideoFileInfo_ResolutionSeparator, parts) : null;
    }

    /// <summary>
    /// The comparison with true turns the null from a missing reader into false. The result is true
    /// only if some frame entry is a sound entry.
    /// </summary>
    public bool HasSound => mReader?.GetRecordingInfo().GetFrameEntries().Any(r => r.GetFrameInfo() == SensorType.Sound) == true;

    /// <summary>
    /// Starts at -1, and changes trigger flash detection through OnPropertyChanged.
    /// </summary>
    private int mCameraIndex = -1;
    public int CameraIndex { get => mCameraIndex; set => SetPropertyValue(value, ref mCameraIndex, nameof(CameraIndex)); }

    private int mSourceIndex = -1;

    /// <summary>
    /// Any negative index, even one equal to the current value, resets the sync text to the
    /// not-available state.
    /// </summary>
    public int SourceIndex { get => mSourceIndex; set { SetPropertyValue(value, ref mSourceIndex, nameof(SourceIndex)); if (mSourceIndex < 0) UpdateSyncFrameInfo(null); } }

    private BitmapSource mDepthBackgroundImage;
    public BitmapSource DepthBackgroundImage { get => mDepthBackgroundImage; set => SetPropertyValue(value, ref mDepthBackgroundImage, nameof(DepthBackgroundImage), nameof(HasDepthBackground)); }

    public bool HasDepthBackground => DepthBackgroundImage != null;

    private PixelBufferPair mDepthBackgroundDataReplacement;
    /// <summary>
    /// Plain assignment with no change notification, unlike the image properties.
    /// </summary>
    public PixelBufferPair DepthBackgroundDataReplacement { get => mDepthBackgroundDataReplacement; set => mDepthBackgroundDataReplacement = value; }

    private BitmapSource mColorBackgroundImage;
    public BitmapSource ColorBackgroundImage { get => mColorBackgroundImage; set => SetPropertyValue(value, ref mColorBackgroundImage, nameof(ColorBackgroundImage), nameof(HasColorBackground)); }

    public bool HasColorBackground => ColorBackgroundImage != null;

    private PixelBufferPair mColorBackgroundDataReplacement;

    public PixelBufferPair ColorBackgroundDataReplacement { get => mColorBackgroundDataReplacement; set => mColorBackgroundDataReplacement = value; }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true when either present channel lacks its
    /// background image. A missing channel never counts as missing data.
    /// </summary>
    public bool IsSomeBackgroundDataMissing =>
            HasDepthChannel && !HasDepthBackground ||
            HasColorChannel && !HasColorBackground;

    private string mSyncFrameInfo;

    public string SyncFrameInfo
    {
        get => mSyncFrameInfo;
        private set => SetPropertyValue(value, ref mSyncFrameInfo, nameof(SyncFrameInfo));
    }

    private bool mHasSyncFrame;

    public bool HasSyncFrame
    {
        get => mHasSyncFrame;
        private set => SetPropertyValue(value, ref mHasSyncFrame, nameof(HasSyncFrame));
    }

    private bool mShowUnsyncError;

    public bool ShowUnsyncError
    {
        get => mShowUnsyncError;
        set => SetPropertyValue(value, ref mShowUnsyncError, nameof(ShowUnsyncError));
    }
    /// <summary>
    /// A null frame number or a missing reader gives the not-available text and clears
    /// HasSyncFrame.
    /// </summary>
    public void UpdateSyncFrameInfo(int? aSyncFrameNr)
    {
        if (Reader == null || aSyncFrameNr == null)
        {
            SyncFrameInfo = StringsAndSuch.VideoFileInfo_SyncNotAvailable;
            HasSyncFrame = false;
            return;
        }

        // The frame number is divided by the frame rate, so frame 150 at 30 fps gives 5 seconds.
        // One of two localized formats is chosen by whether the time reaches a full hour.
        TimeSpan time = TimeSpan.FromSeconds(aSyncFrameNr.Value / Reader.GetRecordingInfo().FramesPerSecond);
        string stime = time.Hours > 0 ? time.ToString(LocalizedStrings3.LocalizedText088()) : time.ToString(LocalizedStrings3.LocalizedText089());
        // The frame number is shown one-based, so frame 150 is displayed as 151.
        SyncFrameInfo = string.Format(StringsAndSuch.VideoFileInfo_SyncFrameInfo, aSyncFrameNr + 1, Environment.NewLine, stime);
        HasSyncFrame = true;
    }

    private FlashDetector mDetectedFlashes;

    /// <summary>
    /// Notifies on every assignment, even when the value is unchanged.
    /// </summary>
    public FlashDetector DetectedFlashes { get => mDetectedFlashes; set { mDetectedFlashes = value; OnPropertyChanged(nameof(DetectedFlashes)); } }

    /// <summary>
    /// Reads the first luminance sample for the current camera index and computes a flash threshold
    /// from it at the recording's frame rate. A missing or invalid sample clears the result to
    /// null. Reader must be set, because it is dereferenced without a check.
    /// </summary>
    private void DetectFlashes()
    {
        IFrameStatistics sample = LuminanceHelper.GetFirstSample(Reader.GetRecordingInfo(), Reader.GetFrameReader(), CameraIndex);
        if (sample != null && LuminanceHelper.IsValidSample(sample, Reader.FrameCount))
        {
            DetectedFlashes = LuminanceHelper.ComputeThreshold(sample, Reader.GetRecordingInfo().FramesPerSecond);
        }
        else
        {
            DetectedFlashes = null;
        }
    }

    private CameraParameters mCameraParameters;
    public CameraParameters CameraParameters { get => mCameraParameters; set => SetPropertyValue(value, ref mCameraParameters, nameof(CameraParameters)); }

    /// <summary>
    /// True only for a converted recording with no camera parameters and no depth channel.
    /// </summary>
    public bool IsVideoConvertedAndHasNoCameraParameters => IsVideoConverted && CameraParameters == null && !HasDepthChannel;

    private string mCameraParametersFileName;
    public string CameraParametersFileName { get => mCameraParametersFileName; set => SetPropertyValue(value, ref mCameraParametersFileName, nameof(CameraParametersFileName)); }

    private TaskViewModel mConversionTask;
    public TaskViewModel ConversionTask { get => mConversionTask; set => SetPropertyValue(value, ref mConversionTask, nameof(ConversionTask), nameof(IsConverting)); }

    public bool IsConverting => ConversionTask != null;

    private bool mIsPreReading;
    public bool IsPreReading { get => mIsPreReading; set => SetPropertyValue(value, ref mIsPreReading, nameof(IsPreReading)); }

    private readonly CancellationTokenSource ConvertCancellationSource = new CancellationTokenSource();
    private readonly CancellationToken ConvertCancellation;
    public CancellationToken OpenCancellationToken => ConvertCancellation;
    /// <summary>
    /// Cancels the shared token handed out as OpenCancellationToken, and the conversion task if
    /// there is one. A cancelled token source cannot be reset, so after this call the token stays
    /// cancelled for the life of this instance.
    /// </summary>
    public void CancelConversion()
    {
        ConvertCancellationSource.Cancel();
        ConversionTask?.Task?.Cancel();
    }

    private bool mIsSelected = false;
    public bool IsSelected { get => mIsSelected; set => SetPropertyValue(value, ref mIsSelected, nameof(IsSelected)); }

    private readonly ICommand mSelectCommand;
    public ICommand SelectCommand => mSelectCommand;

    /// <summary>
    /// Initializes a new instance of the <see cref="VideoSourceViewModel"/> class.
    /// </summary>
    public VideoSourceViewModel()
    {
        ConvertCancellationSource = new CancellationTokenSource();
        ConvertCancellation = ConvertCancellationSource.Token;
        // Executing the command only marks this source as selected.
        mSelectCommand = new DelegateCommand(() => { IsSelected = true; }, null);
        // Starts in the not-available sync state, so SyncFrameInfo is never null after
        // construction.
        UpdateSyncFrameInfo(null);
    }

    private VideoRotation mVideoRotation;
    public VideoRotation VideoRotation
    {
        get => mVideoRotation;
        set
        {
            // The screen is updated only when the value actually changed, and the enum value is
            // passed as degrees.
            if (SetPropertyValue(value, ref mVideoRotation, nameof(VideoRotation)))
            {
                if (mVideoPanelScreen != null)
                {
                    mVideoPanelScreen.RotationDegrees = (int)value;
                }
            }
        }
    }

    private static readonly KeyValuePair<VideoRotation, string>[] VideoRotationsListInstance =
    {
        new KeyValuePair<VideoRotation, string>(VideoRotation.None, "device upright"),
        new KeyValuePair<VideoRotation, string>(VideoRotation.Angle90, "upside down, cable up"),
        new KeyValuePair<VideoRotation, string>(VideoRotation.Angle180, "device upside down"),
        new KeyValuePair<VideoRotation, string>(VideoRotation.Angle270, "cable down")
    };

    public KeyValuePair<VideoRotation, string>[] VideoRotationsList => VideoRotationsListInstance;

    private VideoPanelScreen mVideoPanelScreen;
    public VideoPanelScreen VideoPanelScreen
    {
        get => mVideoPanelScreen; private set
        {
            // The old screen's Tag is cleared and the new screen's Tag points back to this view
            // model. The current rotation is applied to the new screen so that it matches even if
            // the rotation was set before attachment.
            if (value != mVideoPanelScreen)
            {
                var oldValue = mVideoPanelScreen;
                mVideoPanelScreen = value;
                if (oldValue != null)
                {
                    oldValue.Tag = null;
                }
                if (value != null)
                {
                    value.Tag = this;
                    value.RotationDegrees = (int)VideoRotation;
                }
                OnPropertyChanged(nameof(VideoPanelScreen));
            }
        }
    }

    private IScreenControlsDataContext mScreenControlsDataContext;
    public IScreenControlsDataContext ScreenControlsDataContext { get => mScreenControlsDataContext; private set => SetPropertyValue(value, ref mScreenControlsDataContext, nameof(ScreenControlsDataContext), nameof(IsScreenReady)); }

    public bool IsScreenReady => ScreenControlsDataContext != null;

    public void AttachScreen(VideoPanelScreen aScreen, string aColorChannelName, IPlaybackController aPlaybackController)
    {
        VideoPanelScreen = aScreen;
        // A controls context is built only for a non-null screen whose layout is not Empty.
        // Otherwise it is null, which makes IsScreenReady false.
        ScreenControlsDataContext = aScreen == null || aScreen.EffectiveLayout == VideoPanelScreenLayout.Empty ? null : new VideoScreenControls(aScreen, aColorChannelName, aPlaybackController);
    }

    private sealed class VideoScreenControls : VideoScreenControlsDataContextBase
    {
        private readonly string mColorChannelName;

        public VideoScreenControls(VideoPanelScreen aScreen, string aColorChannelName, IPlaybackController aPlaybackController) : base(aScreen)
        {
            mColorChannelName = aColorChannelName;
            PlaybackController = aPlaybackController;
        }

        public IPlaybackController PlaybackController { get; }

        protected override bool PrimaryChannelIsDepth => mColorChannelName != null && Screen.PrimaryChannel?.Name == mColorChannelName;
    }

    /// <summary>
    /// Raising the notification for IsVideoConvertedAndHasNoCameraParameters re-enters this
    /// override, but that name matches neither branch, so the cascade stops after one level.
    /// </summary>
    protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        base.OnPropertyChanged(propertyName);

        if (propertyName == nameof(DepthChannel) || propertyName == nameof(CameraParameters))
        {
            OnPropertyChanged(nameof(IsVideoConvertedAndHasNoCameraParameters));
        }
        else if (propertyName == nameof(CameraIndex))
        {
            // Runs whenever a CameraIndex notification is raised, so the detected flashes always
            // follow the selected camera.
            DetectFlashes();
        }
    }
}
