/*
 * Drives a tab that plays back a recorded video and lets the user replace the background of its
 * depth or color channel. The replacement can come from an image file or from evaluating a chosen
 * frame range, and the current background can be saved to a file. Changes to IsActive and Video
 * both lead to UpdateActiveness, which builds a PlaybackViewModel whose calibration cache is
 * seeded from the current replacement data, or disposes it. Whenever replacement data changes,
 * CleanReader rebuilds the player so the new background takes effect, carries the playback state
 * across and raises the reset handlers. While an evaluation runs, playback controls are disabled
 * and IsMainTabActive reports false.
 */
using zalleLixDepthSensorCalibration;
using cytaRia;
using cymeRo.ViewModel;
using zensaNix;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;

sealed class EvaluationViewModel : ViewModelBase, IDisposable
{
    // ==============================================================

    private static readonly TraceWriter _traceWriter = new TraceWriter(typeof(FrameSourceExtensions));
    private static readonly ModelViewMapper _modelViewMapper = new ModelViewMapper();

    // ==============================================================

    private readonly FrameRecorder _owner;
    /// <summary>
    /// Trimming view model exposed as EvaluationRange; it is enabled from construction and gets its
    /// frame range model once a video with a reader is set.
    /// </summary>
    private readonly VideoTrimmingViewModel _videoTrimming = new VideoTrimmingViewModel() { IsEnabled = true };

    private bool _isActive;
    private VideoSourceViewModel _video;
    /// <summary>
    /// Handlers raised by CleanReader after the player has been rebuilt; changed only through
    /// AddResetHandler and RemoveResetHandler.
    /// </summary>
    private System.EventHandler _reset;
    private PlaybackViewModel _display;
    private bool _showBackground;

    private readonly DelegateCommand _loadFromFileCommand;
    private readonly DelegateCommand _saveToFileCommand;
    /// <summary>
    /// Frame range over the current video's frames, shared by the display's time track selection
    /// and EvaluationRange; its Interval bounds an evaluation run.
    /// </summary>
    private FrameRangeModel _timeTrack;
    private readonly DelegateCommand _evaluateVideoCommand;
    private EvaluationViewModel2 _evaluation;

    // ==============================================================

    public EvaluationViewModel(FrameRecorder owner)
    {
        _owner = owner;
        // Loading needs only a video, while saving and evaluating have their own checks, so each
        // command is re-queried when its inputs change.
        _loadFromFileCommand = new DelegateCommand(LoadFromFileExecute, () => Video != null);
        _saveToFileCommand = new DelegateCommand(SaveToFileExecute, CanSaveToFileExecute);
        _evaluateVideoCommand = new DelegateCommand(EvaluateVideoExecute, CanEvaluateVideoExecute);
    }

    public void Dispose()
    {
        CleanPlayerAndReader();
    }

    public bool IsActive
    {
        get { return _isActive; }
        set
        {
            // IsMainTabActive is raised with IsActive because it is derived from it.
            if (SetPropertyValue(value, ref _isActive, nameof(IsActive), nameof(IsMainTabActive)))
            {
                UpdateActiveness();
            }
        }
    }

    /// <summary>
    /// True only while the tab is active and no evaluation runs. Setting it to false deactivates
    /// the tab, and setting it to true has no effect.
    /// </summary>
    public bool IsMainTabActive
    {
        get
        {
            if (IsActive)
            {
                return !IsEvaluating;
            }
            return false;
        }
        set
        {
            if (!value && IsMainTabActive)
            {
                IsActive = false;
            }
        }
    }

    public VideoSourceViewModel Video
    {
        get { return _video; }
        set
        {
            // A video whose SourceIndex is negative, or which is null, is stored as null, so the
            // tab treats it as having no video.
            if ((value?.SourceIndex ?? -1) < 0)
            {
                value = null;
            }
            if(SetPropertyValue(value, ref _video, nameof(Video)))
            {
                UpdateActiveness();
                if (Video?.Reader != null)
                {
                    // Range covers the reader's full frame count. It is attached to
                    // EvaluationRange here only when a player already exists; otherwise
                    // UpdateActiveness attaches it when it creates the display.
                    _timeTrack = new FrameRangeModel(Video.Reader.FrameCount, false);
                    FramePlayer player = Display?.Player;
                    if (player != null)
                    {
                        EvaluationRange.SetModel(_timeTrack, player);
                    }

                    // A newly set video starts by showing live frames rather than the background.
                    ShowBackground = false;
                }

                _loadFromFileCommand.InvalidateCanExecute();
                _evaluateVideoCommand.InvalidateCanExecute();
            }
        }
    }

    /// <summary>
    /// Lock-free add: the combined delegate is published only if _reset still holds the value read,
    /// otherwise the loop rereads and retries, so concurrent adds and removes are not lost.
    /// </summary>
    public void AddResetHandler(System.EventHandler value)
    {
        System.EventHandler oldEventHandler;
        System.EventHandler newEventHandler;
        do
        {
            oldEventHandler = this._reset;
            newEventHandler = (System.EventHandler)System.Delegate.Combine(oldEventHandler, value);
        }
        while (System.Threading.Interlocked.CompareExchange(
            ref this._reset, newEventHandler, oldEventHandler) != oldEventHandler);
    }

    /// <summary>
    /// Same compare-and-swap retry as AddResetHandler. Removing a handler that is not present
    /// leaves the delegate unchanged.
    /// </summary>
    public void RemoveResetHandler(System.EventHandler value)
    {
        System.EventHandler oldEventHandler;
        System.EventHandler newEventHandler;
        do
        {
            oldEventHandler = this._reset;
            newEventHandler = (System.EventHandler)System.Delegate.Remove(oldEventHandler, value);
        }
        while (System.Threading.Interlocked.CompareExchange(
            ref this._reset, newEventHandler, oldEventHandler) != oldEventHandler);
    }

    private void CleanReader()
    {
        // Player state is taken before disposal so the rebuilt player, whose cache now holds the
        // new replacement data, resumes where the old one was.
        object state = Display?.Player.SaveState();
        CleanPlayerAndReader();
        // Recreates Display if the tab is still active; when it is not, Display stays null and no
        // state is restored.
        UpdateActiveness();
        if (state != null)
        {
            Display?.Player.RestoreState(state);
        }

        ShowBackground = true;

        _saveToFileCommand.InvalidateCanExecute();

        // Copied to a local so a concurrent RemoveResetHandler cannot make it null between the
        // check and the call.
        EventHandler reset = _reset;
        if (reset != null)
            reset(this, EventArgs.Empty);
    }

    /// <summary>
    /// A channel gets a preview image only if it exists and either the video is not converted or
    /// that channel has a visible background; otherwise its image is cleared to null.
    /// </summary>
    public void ApplyBackgroundImages(VideoSourceViewModel video)
    {
        video.DepthBackgroundImage = (video.HasDepthChannel && (!video.IsVideoConverted || FrameSourceExtensions.HasVisibleBackground(video.DepthChannel))) ?
            FrameSourceExtensions.RenderBitmap(video.DepthChannel, true) :
            null;
        video.ColorBackgroundImage = (video.HasColorChannel && (!video.IsVideoConverted || FrameSourceExtensions.HasVisibleBackground(video.ColorChannel))) ?
            FrameSourceExtensions.RenderBitmap(video.ColorChannel, true) :
            null;
    }

    public PlaybackViewModel Display
    {
        get { return _display; }
        private set
        {
            SetPropertyValue(value, ref _display, nameof(Display));
        }
    }

    public bool ShowBackground
    {
        get { return _showBackground; }
        set
        {
            // Turning the background on stops playback and asks every device track for its
            // background frame. Turning it off re-renders the current frame, but only when the
            // player is stopped; when Display is null the comparison is false and nothing is
            // rendered.
            if (SetPropertyValue(value, ref _showBackground, nameof(ShowBackground)))
            {
                if (_showBackground)
                {
                    ShowBackgroundFrame();
                }
                else if(Display?.Player.GetState() == PlayState.Stopped)
                {
                    RenderCurrentFrame();
                }
            }
        }
    }

    private void UpdateActiveness()
    {
        // The display is needed only while the tab is active and the video has a reader and a
        // non-negative camera index; any other combination disposes it.
        bool newActive = IsActive && Video != null && Video.Reader != null && Video.CameraIndex >= 0;
        if (newActive)
        {
            if (Display == null)
            {
                // Display is built once and kept while the conditions hold, so replacement data
                // changes require CleanReader to dispose it first.
                Display = new PlaybackViewModel(Video.Reader, Video.CameraIndex, Video.VideoPanelScreen?.Name, PrepareBackgroundCache());

                if (Display != null)
                {
                    if (ShowBackground)
                        ShowBackgroundFrame();
                }

                if (_timeTrack != null)
                {
                    // Any frame change turns ShowBackground off, so the background shows only
                    // until playback moves.
                    Display.Player.AddFrameChanged(Player_FrameChanged);
                    Display.TimeTrackSelection.SetModel(_timeTrack);
                    Display.TimeTrackSelection.IsVisible = true;
                    EvaluationRange.SetModel(_timeTrack, Display.Player);
                }
            }
        }
        else if (Display != null)
        {
            CleanPlayerAndReader();
        }

        // Disable non-essential controls when evaluating
        if (Display != null)
        {
            // Recomputed on every call, including when Evaluation changes, so the controls follow
            // the evaluation state.
            Display.PlaybackControlsEnabled = !IsEvaluating;
        }

        _saveToFileCommand.InvalidateCanExecute();
        _evaluateVideoCommand.InvalidateCanExecute();
    }

    /// <summary>
    /// Replacement background data is stored in calibration slot 0 of each stream's index. A stream
    /// that FindStreamIndex does not find (negative index) gets no entry.
    /// </summary>
    private CodecFactory PrepareBackgroundCache()
    {
        var cache = new CameraCalibrationCache();

        int depthIndex = FrameExtensions.FindStreamIndex(Video.Reader.GetRecordingInfo(), SensorType.Depth);
        if (depthIndex >= 0)
        {
            cache.SetCalibrationData(depthIndex, 0, Video.DepthBackgroundDataReplacement);
        }

        int colorIndex = FrameExtensions.FindStreamIndex(Video.Reader.GetRecordingInfo(), SensorType.Color);
        if (colorIndex >= 0)
        {
            cache.SetCalibrationData(colorIndex, 0, Video.ColorBackgroundDataReplacement);
        }

        return cache;
    }

    private void Player_FrameChanged(object sender, System.EventArgs args)
    {
        ShowBackground = false;
    }

    /// <summary>
    /// Tracks that are not DeviceSource are left as they are.
    /// </summary>
    private void ShowBackgroundFrame()
    {
        if (Display != null)
        {
            Display.Player.Stop();

            foreach (DeviceSource source in Display.Player.GetTracks().OfType<DeviceSource>())
            {
                source.RequestBackground(true);
            }
        }
    }

    private void RenderCurrentFrame()
    {
        if (Display != null)
        {
            Display.Player.RenderFrame(Display.Player.FrameIndex);
        }
    }

    /// <summary>
    /// Display is cleared before disposal so bindings drop the instance before it is disposed. A
    /// null Display only clears the field.
    /// </summary>
    private void CleanPlayerAndReader()
    {
        PlaybackViewModel display = Display;
        Display = null;
        if (display != null)
        {
            display.Dispose();
        }
    }

    // ==============================================================

    public ICommand LoadFromFileCommand => _loadFromFileCommand;

    private void LoadFromFileExecute()
    {
        // All channels are offered for loading (visibleOnly false). The player is rebuilt only if
        // both reading the image and converting it for the target channel succeed.
        var takeResult = ChooseFile((dialogs, filter) => dialogs.CreateDialog(EncryptedResourceLoader.GetString(382307123), filter), false);
        RecordedFile file = takeResult.Item1;
        UndistortedFrameSource targetChannel = takeResult.Item2;
        if (file != null)
        {
            BitmapSource imageFromFile = LoadImageFromFile(file.FileName);
            if (imageFromFile != null && TryToAssignBackgroundReplacement(imageFromFile, targetChannel))
            {
                CleanReader();
            }
        }
    }

    /// <summary>
    /// Builds the dialog filter from two strings per offered channel, depth first, and counts
    /// filter positions from 1. With both channels offered, depth is position 1 and color position
    /// 2; with only color, depthFilterIndex stays -1. The target is the depth channel when
    /// file.GetLength() equals depthFilterIndex, otherwise the color channel. Returns (null, null)
    /// when the video has no channels or no file is returned.
    /// </summary>
    private (RecordedFile, UndistortedFrameSource) ChooseFile(Func<IDialogService, string, RecordedFile> showDialog, bool visibleOnly)
    {
        if (Video?.HasVideoChannels ?? false)
        {
            var filters = new List<string>();
            int filterIndex = 1;
            int depthFilterIndex = -1;
            if (Video.HasDepthChannel)
            {
                // With visibleOnly set, a channel whose background is not visible is not offered.
                if (!visibleOnly || FrameSourceExtensions.HasVisibleBackground(Video.DepthChannel))
                {
                    filters.Add(EncryptedResourceLoader.GetString(382307011));
                    filters.Add(EncryptedResourceLoader.GetString(382307051));
                    depthFilterIndex = filterIndex++;
                }
            }
            if (Video.HasColorChannel)
            {
                if (!visibleOnly || FrameSourceExtensions.HasVisibleBackground(Video.ColorChannel))
                {
                    filters.Add(EncryptedResourceLoader.GetString(382307071));
                    filters.Add(EncryptedResourceLoader.GetString(382306823));
                    filterIndex++;
                }
            }

            IDialogService dialogs = ServiceLocator.GetRequiredService<IDialogService>();
            RecordedFile file = showDialog(dialogs, string.Join(EncryptedResourceLoader.GetString(382306857), filters));
            if (file != null)
            {
                UndistortedFrameSource targetChannel = file.GetLength() == depthFilterIndex ? Video.DepthChannel : Video.ColorChannel;
                return (file, targetChannel);
            }
        }
        return (null, null);
    }

    private bool TryToAssignBackgroundReplacement(BitmapSource protoColorFrame, UndistortedFrameSource targetChannel)
    {
        try
        {
            // Conversion errors are caught below; in that case the replacement is left unchanged
            // and false is returned.
            PixelBufferPair newBitmapData = FrameSourceExtensions.ToFrameBuffers(targetChannel, protoColorFrame);
            // A channel with AGV settings is treated as depth, the same test EvaluateVideoExecute
            // uses to find the depth track.
            if (targetChannel.HasAgvSettings())
            {
                Video.DepthBackgroundDataReplacement = newBitmapData;
            }
            else
            {
                Video.ColorBackgroundDataReplacement = newBitmapData;
            }
            return true;
        }
        catch (Exception ex)
        {
            _traceWriter.Warning(ex, "Failed to read background from a replacement file");

            var service = ServiceLocator.GetService<IDialogService>();
            // Reports the failure only if a dialog service is registered; the warning is traced
            // either way.
            service?.MoveFile("Load file", ex.Message);
            return false;
        }
    }

    public ICommand SaveToFileCommand => _saveToFileCommand;

    private bool CanSaveToFileExecute()
    {
        PlaybackViewModel display = Display;
        if (display == null)
        {
            return false;
        }
        FramePlayer videoPlayer = display.Player;
        if (videoPlayer == null)
        {
            return false;
        }
        // Saving is possible only when some undistorted track in the current player has a visible
        // background, which matches the visibleOnly filter SaveToFileExecute passes to ChooseFile.
        return videoPlayer.GetTracks().OfType<UndistortedFrameSource>().Any(FrameSourceExtensions.HasVisibleBackground);
    }

    private void SaveToFileExecute()
    {
        var takeResult = ChooseFile((dialogs, filter) => dialogs.CreatePrompt(EncryptedResourceLoader.GetString(382307157), null, filter), true);
        RecordedFile file = takeResult.Item1;
        UndistortedFrameSource targetChannel = takeResult.Item2;
        if (file != null)
        {
            SaveImageToFile(FrameSourceExtensions.RenderToBitmapSource(targetChannel), file.FileName);
        }
    }

    /// <summary>
    /// Returns null after tracing and reporting any read error, so callers only need a null check.
    /// </summary>
    private static BitmapSource LoadImageFromFile(string filename)
    {
        try
        {
            return ImageUtils.ReadBitmapFromFile(filename, true);
        }
        catch (Exception ex)
        {
            _traceWriter.Warning(ex, "Failed to load image from file " + filename);

            var service = ServiceLocator.GetService<IDialogService>();
            service?.MoveFile("Load file", EncryptedResourceLoader.GetString(382306938));

            return null;
        }
    }

    /// <summary>
    /// Write errors are traced and reported but not rethrown, so the command completes either way.
    /// </summary>
    private static void SaveImageToFile(BitmapSource bmp, string filename)
    {
        try
        {
            ImageUtils.WriteBitmapToFile(bmp, filename);
        }
        catch (Exception ex)
        {
            _traceWriter.Warning(ex, "Failed to save image to file " + filename);

            var service = ServiceLocator.GetService<IDialogService>();
            service?.MoveFile(EncryptedResourceLoader.GetString(382309860), EncryptedResourceLoader.GetString(382309646));
        }
    }

    // ==============================================================

    public VideoTrimmingViewModel EvaluationRange => _videoTrimming;

    // ==============================================================

    public ICommand EvaluateFromVideoCommand => _evaluateVideoCommand;

    /// <summary>
    /// False whenever no evaluation object is set, including before the first run and after one
    /// finishes.
    /// </summary>
    public bool IsEvaluating => Evaluation != null && Evaluation.IsEvaluating;

    public EvaluationViewModel2 Evaluation
    {
        get
        {
            return _evaluation;
        }
        private set
        {
            // The handler is moved from the old instance to the new one so only the current
            // evaluation forwards IsEvaluating. A real change also re-runs UpdateActiveness to
            // toggle the playback controls.
            if (_evaluation != null) _evaluation.PropertyChanged -= _evaluation_PropertyChanged;
            bool changed = SetPropertyValue(value, ref _evaluation, nameof(Evaluation), nameof(IsEvaluating));
            if (_evaluation != null) _evaluation.PropertyChanged += _evaluation_PropertyChanged;
            if (changed) UpdateActiveness();
        }
    }

    private async void EvaluateVideoExecute()
    {
        VideoSourceViewModel video = Video;
        // Depth and color are told apart by HasAgvSettings, and at most one of each is taken.
        UndistortedFrameSource depthChannel = Display.Player.GetTracks().OfType<UndistortedFrameSource>().FirstOrDefault(x => x.HasAgvSettings());
        UndistortedFrameSource colorChannel = Display.Player.GetTracks().OfType<UndistortedFrameSource>().FirstOrDefault(x => !x.HasAgvSettings());

        // Channels are listed depth first, then color; the results below are read back in the same
        // order.
        List<UndistortedFrameSource> evaluatedVideoChannels = new List<UndistortedFrameSource>();
        if (depthChannel != null)
        {
            evaluatedVideoChannels.Add(depthChannel);
        }
        if (colorChannel != null)
        {
            evaluatedVideoChannels.Add(colorChannel);
        }

        IReadOnlyList<PixelBufferPair> converted;
        // The using statement disposes the instance created here even though Evaluation is reset
        // to null inside, and setting it to null re-enables the controls.
        using (Evaluation = new EvaluationViewModel2())
        {
            converted = await Evaluation.EvaluateAsync(Display.Player, evaluatedVideoChannels, _timeTrack.Interval);
            Evaluation = null;
        }

        // Results are applied only if the video has not changed during the await. With only a
        // color channel, converted[0] goes to ColorBackgroundDataReplacement.
        if (converted != null && Video == video)
        {
            int counter = 0;
            if (depthChannel != null)
            {
                Video.DepthBackgroundDataReplacement = converted[counter++];
            }
            if (colorChannel != null)
            {
                Video.ColorBackgroundDataReplacement = converted[counter++];
            }

            // Rebuilds the player so the evaluated backgrounds take effect.
            CleanReader();
        }
    }

    private void _evaluation_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Forwards the evaluation's IsEvaluating change so bindings to this view model's
        // IsEvaluating update.
        if (e.PropertyName == nameof(IsEvaluating))
        {
            OnPropertyChanged(nameof(IsEvaluating));
        }
    }

    /// <summary>
    /// EvaluateVideoExecute reads Display.Player and the frame range, so both a video and a display
    /// are required.
    /// </summary>
    private bool CanEvaluateVideoExecute()
    {
        return Video != null && Display != null;
    }
}
