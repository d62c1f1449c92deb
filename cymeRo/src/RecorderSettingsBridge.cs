/*
 * Serves get and put requests for the recorder's settings. CreateProcessor chooses the handler by
 * command name and runs it through InvokeFuncOnDispatcher. A get reads the setup, global device
 * properties, background and record stages of the main view model's Recorder into one Props object
 * and returns it. A put reads a Props from the request and writes back only its non-null,
 * non-empty members, in the same stage order. Text settings are matched against the supported
 * values by case-insensitive ToString, so values returned by a get can be sent back unchanged.
 */
using zalleLixDepthSensorCalibration;
using cymeRo.Base;
using cymeRo.Base.SoundSource;
using cymeRo.Base.VideoSource;
using cymeRo.Core;
using cymeRo.Recorder.ViewModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Windows.Threading;
using cymeRo.ViewModel;

internal sealed partial class RecorderSettingsBridge : ViewModelHostBase
{
    public RecorderSettingsBridge(Dispatcher dispatcher, MainWindowViewModel mainWindowViewModel)
        : base(dispatcher, mainWindowViewModel)
    {
    }

    /// <summary>
    /// Only two command names are accepted. Any other name ends in an ApplicationException whose
    /// message carries that name, and nothing is read or changed.
    /// </summary>
    public override ApiResponse CreateProcessor(CallbackArgs args)
    {
        string operation = args.GetCommandName();
        if (operation == EncryptedResourceLoader.GetString(382305814)) return InvokeFuncOnDispatcher(new Func<ApiResponse>(fetchGET));
        // The lambda captures args so the put handler can read the request body when it runs.
        if (operation == EncryptedResourceLoader.GetString(382305853)) return InvokeFuncOnDispatcher(new Func<ApiResponse>(() => fetchPUT(args)));
        throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText091(), args.GetCommandName()));
    }

    ApiResponse fetchGET()
    {
        // Both handlers make the same check, so an inactive recorder is neither reported nor
        // changed.
        if (!GetViewModel().Recorder.IsActive)
            throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText036(), EncryptedResourceLoader.GetString(382306158)));

        // The getters only fill members. Members they skip stay null in the answer.
        var p = new Props();
        getVideoProps(p);
        getGlobalDeviceProps(p);

        getBackgroundProps(p);
        getRecordProps(p);
        return ApiResponse.FromObject(p);
    }

    /// <summary>
    /// Sets the settings the request gives (the same members as the answer to the get), in the
    /// setup, background and record stages' order; the others keep their values.
    /// </summary>
    ApiResponse fetchPUT(CallbackArgs args)
    {
        if (!GetViewModel().Recorder.IsActive)
            throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText036(), EncryptedResourceLoader.GetString(382306158)));

        var p = args.GetArguments<Props>(true);
        // The stages are applied one after another with no rollback. If the record stage throws,
        // changes already made in the setup and background stages stay in place.
        PutProps(p);
        PutGet(p);
        PutRecord(p);
        return ApiResponse.Ok;
    }

    /// <summary>
    /// Mode and orientation are reported only when a video mode is selected. The list of supported
    /// modes is always filled, from each tuple's Item1, which is the same text PutProps matches
    /// against.
    /// </summary>
    void getVideoProps(Props p)
    {
        var s = GetViewModel().Recorder.Setup;
        if (s.SelectedVideoMode != null)
        {
            p.VideoMode = s.SelectedVideoMode.ToString();
            p.VideoOrientation = s.VideoOrientation.ToString();
        }
        p.VideoModeList = s.SupportedVideoModes.Select(x => x.Item1.ToString()).ToArray();

        // Audio mode and its list are left null when no microphone is selected. The layout is
        // reported only when SelectedVideoLayout is not null.
        if (s.IsMicrophoneSelected)
        {
            if (s.SelectedSoundMode != null) p.AudioMode = s.SelectedSoundMode.ToString();
            p.AudioModeList = s.SoundModeList.Select(x => x.ToString()).ToArray();
        }

        p.ScreensInRow = s.VideoScreensInRow;
        if (s.SelectedVideoLayout != null) p.ScreenLayout = s.SelectedVideoLayout.Value.ToString();
        p.ScreenLayoutList = s.AvailableVideoLayouts.Select(x => x.Key.ToString()).ToArray();
    }

    void getGlobalDeviceProps(Props p)
    {
        var s = GetViewModel().Recorder.Setup;
        // When there are no global device properties, GlobalDeviceProps stays null. Otherwise each
        // property gives its label entry plus, for boolean, enumeration and range kinds, one extra
        // entry keyed by the label and a suffix.
        if (s.HasAnyGlobalDeviceProperties)
        {
            p.GlobalDeviceProps = new Dictionary<string, object>();
            foreach (var x in s.GlobalDeviceProperties)
            {
                p.GlobalDeviceProps.Add(x.Label, x.Value);
                if (x.IsBoolean)
                {
                    // Dictionary.Add throws ArgumentException if two properties share a label, or
                    // if a label equals another label plus a suffix.
                    p.GlobalDeviceProps.Add(x.Label + EncryptedResourceLoader.GetString(382307356), new bool[] { true, false });
                    continue;
                }
                if (x.IsEnumeration)
                {
                    // For enumerations the raw value is replaced by FormattedValue, and the
                    // choices listed are the items' Value strings. The put side matches these
                    // strings and assigns the item's Key.
                    p.GlobalDeviceProps[x.Label] = x.FormattedValue;
                    p.GlobalDeviceProps.Add(x.Label + EncryptedResourceLoader.GetString(382307356), x.EnumerationItems.Select(y => y.Value).ToArray());
                }
                else if (x.IsRange) p.GlobalDeviceProps.Add(x.Label + EncryptedResourceLoader.GetString(382307344), new int[] { x.RangeMinimum, x.RangeMaximum });
            }
        }
    }

    void getBackgroundProps(Props p)
    {
        var b = GetViewModel().Recorder.Background;
        p.BackgroundEvaluationStartDelay = b.EvaluationDelay;
        p.BackgroundEvaluationDuration = b.EvaluationDuration;
        p.ShowEvaluatedBackground = b.ShowBackground;
    }

    void getRecordProps(Props p)
    {
        var r = GetViewModel().Recorder.Record;
        p.RecordingStartDelay = r.RecordingDelay;
        // HideBackground is read from the Recorder itself, not from its Record stage, and it is
        // written back to the same place.
        p.HideBackgroundWhenRecording = GetViewModel().Recorder.HideBackground;
        p.DestinationFilePath = r.DestinationFileName;
        p.ColorCompression = r.ColorCompressionMethod.ToString();
        p.JpegQuality = r.JpegQuality;
        p.DepthCompression = r.DepthCompressionMethod.ToString();
    }

    /// <summary>
    /// Every member is nullable, so a put request can leave members out and those settings keep
    /// their current values.
    /// </summary>
    class Props
    {
        [JsonProperty("videoMode")] public string VideoMode { get; set; }
        [JsonProperty("videoModeList")] public string[] VideoModeList { get; set; }
        [JsonProperty("videoOrientation")] public string VideoOrientation { get; set; }
        [JsonProperty("audioMode")] public string AudioMode { get; set; }
        [JsonProperty("audioModeList")] public string[] AudioModeList { get; set; }
        [JsonProperty("screensInRow")] public int? ScreensInRow { get; set; }
        [JsonProperty("screenLayout")] public string ScreenLayout { get; set; }
        [JsonProperty("screenLayoutList")] public string[] ScreenLayoutList { get; set; }

        [JsonProperty("globalDeviceProps")] public Dictionary<string, object> GlobalDeviceProps { get; set; }

        [JsonProperty("backgroundEvaluationStartDelay")] public int? BackgroundEvaluationStartDelay { get; set; }
        [JsonProperty("backgroundEvaluationDuration")] public int? BackgroundEvaluationDuration { get; set; }
        [JsonProperty("showEvaluatedBackground")] public bool? ShowEvaluatedBackground { get; set; }

        [JsonProperty("recordingStartDelay")] public int? RecordingStartDelay { get; set; }
        [JsonProperty("hideBackgroundWhenRecording")] public bool? HideBackgroundWhenRecording { get; set; }
        [JsonProperty("destinationFilePath")] public string DestinationFilePath { get; set; }
        [JsonProperty("colorCompression")] public string ColorCompression { get; set; }
        [JsonProperty("jpegQuality")] public int? JpegQuality { get; set; }
        [JsonProperty("depthCompression")] public string DepthCompression { get; set; }
    }

    /// <summary>
    /// Failed matches in acquire already raise ApplicationException. The catch here handles
    /// ArgumentException coming from the setters, which is handed to ErrorHelpers.ThrowWrapped.
    /// </summary>
    void PutProps(Props p)
    {
        var s = GetViewModel().Recorder.Setup;
        try
        {
            acquire(p.VideoMode, () => s.SupportedVideoModes.Select(x => x.Item1), x => s.SelectedVideoMode = x, EncryptedResourceLoader.GetString(382307363));
            acquire(p.VideoOrientation, () => s.SupportedVideoOrientations.Select(x => x.Item1), x => s.VideoOrientation = x, EncryptedResourceLoader.GetString(382307379));
            acquire(p.AudioMode, () => s.SoundModeList, x => s.SelectedSoundMode = x, EncryptedResourceLoader.GetString(382307420));
            // Unlike the text settings, the row count is assigned without checking it against any
            // list.
            if (p.ScreensInRow != null) s.VideoScreensInRow = p.ScreensInRow.Value;
            acquire(p.ScreenLayout, () => s.AvailableVideoLayouts.Select(x => x.Key), x => s.SelectedVideoLayout = x, EncryptedResourceLoader.GetString(382307436));
        }
        catch (System.ArgumentException x) { ErrorHelpers.ThrowWrapped(null, x, false); }
        // This call sits outside the try, so its own errors are not passed through ThrowWrapped.
        putGlobalDeviceProps(p);
    }

    void putGlobalDeviceProps(Props p)
    {
        // With no dictionary in the request, the global device properties are left as they are.
        if (p.GlobalDeviceProps == null) return;

        var s = GetViewModel().Recorder.Setup;
        foreach (var x in p.GlobalDeviceProps)
        {
            // The suffixed list and range entries that a get produces are skipped, so a get answer
            // can be sent back as a put without them being taken as property names.
            if (x.Key.EndsWith(EncryptedResourceLoader.GetString(382307356), StringComparison.CurrentCultureIgnoreCase) || x.Key.EndsWith(EncryptedResourceLoader.GetString(382307344), StringComparison.CurrentCultureIgnoreCase))
                continue;

            // Labels are compared case-insensitively. More than one match makes SingleOrDefault
            // throw InvalidOperationException, which the filter below does not catch.
            GlobalPropertyViewModel gp = s.GlobalDeviceProperties.SingleOrDefault(y => string.Equals(y.Label, x.Key, StringComparison.CurrentCultureIgnoreCase));

            try
            {
                // An unknown label is raised as ArgumentException only so that the catch below
                // reports it with its key and value.
                if (gp == null) throw new ArgumentException();
                // Converting with the invariant culture accepts the types JSON yields. For
                // example, a range value of 5 becomes Int32 5, "abc" throws FormatException and
                // 3000000000 throws OverflowException.
                if (gp.IsBoolean) gp.Value = Convert.ToBoolean(x.Value, CultureInfo.InvariantCulture);
                else if (gp.IsRange) gp.Value = Convert.ToInt32(x.Value, CultureInfo.InvariantCulture);
                else if (gp.IsEnumeration)
                {
                    // An empty or null enumeration value leaves the property unchanged. A value is
                    // applied only when the matched item has a non-null Key.
                    var v = Convert.ToString(x.Value, CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(v))
                    {
                        var a = gp.EnumerationItems.SingleOrDefault(y => string.Equals(y.Value, v, StringComparison.InvariantCultureIgnoreCase));
                        if (a.Key != null) gp.Value = a.Key;
                    }
                }
                else gp.Value = x.Value;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
                // Every handled conversion or lookup error becomes an ApplicationException holding
                // the key and the rejected value. Entries applied before it remain changed.
                throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382307449), x.Key, x.Value), e);
            }
        }
    }

    /// <summary>
    /// Each background setting is written only when its member is present.
    /// </summary>
    void PutGet(Props p)
    {
        var s = GetViewModel().Recorder.Background;
        try
        {
            if (p.BackgroundEvaluationStartDelay.HasValue) s.EvaluationDelay = p.BackgroundEvaluationStartDelay.Value;
            if (p.BackgroundEvaluationDuration != null) s.EvaluationDuration = p.BackgroundEvaluationDuration.Value;
            if(p.ShowEvaluatedBackground!=null) s.ShowBackground = p.ShowEvaluatedBackground.Value;
        }
        catch (ArgumentException e) { ErrorHelpers.ThrowWrapped(null, e, false); }
    }

    void PutRecord(Props p)
    {
        var r = GetViewModel().Recorder.Record;
        try
        {
            if (p.RecordingStartDelay.HasValue) r.RecordingDelay = p.RecordingStartDelay.Value;
            if (p.HideBackgroundWhenRecording != null) GetViewModel().Recorder.HideBackground = p.HideBackgroundWhenRecording.Value;
            // A null or empty path is ignored, so the destination file cannot be cleared through
            // this request.
            if (!string.IsNullOrEmpty(p.DestinationFilePath)) r.DestinationFileName = p.DestinationFilePath;
            // Compression methods are matched on the ToString of the list keys, which is the same
            // text getRecordProps writes for the current method.
            acquire(p.ColorCompression, () => r.ColorCompressionMethodList.Select(x => x.Key), x => r.ColorCompressionMethod = x, EncryptedResourceLoader.GetString(382308259));
            if (p.JpegQuality!=null) r.JpegQuality = p.JpegQuality.Value;
            acquire(p.DepthCompression, () => r.DepthCompressionMethodList.Select(x => x.Key), x => r.DepthCompressionMethod = x, EncryptedResourceLoader.GetString(382308300));
        }
        catch (ArgumentException e) { ErrorHelpers.ThrowWrapped(null, e, false); }
    }

    /// <summary>
    /// Resolves a text value to one supported item and passes it to assign. For example, "vga"
    /// selects a mode whose ToString is "VGA".
    /// </summary>
    static void acquire<T>(string v, Func<IEnumerable<T>> allSupported, Action<T> assign, string format)
    {
        // A missing value means no change, and allSupported is never called.
        if (string.IsNullOrEmpty(v)) return;

        // A null list is treated as empty, so any given value then fails to match.
        var all = allSupported() ?? new T[] { };
        T t;
        // Single throws when nothing matches or when two items give the same text ignoring case.
        // Both cases end in fail, and assign is not called.
        try { t = all.Single(y => y.ToString().Equals(v, StringComparison.CurrentCultureIgnoreCase)); }
        catch (System.InvalidOperationException) { fail(format, v); return;  }
        assign(t);
    }
    /// <summary>
    /// The caller's format text and the rejected value fill the two placeholders of the error
    /// message.
    /// </summary>
    static void fail(string v, object p) { throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382308309), v, p)); }
}
