/*
 * Answers two API actions by reading device view models through the dispatcher helpers and
 * projecting them into JSON-ready device records. "listDevices" refreshes the home page's device
 * list and reports every available device. "startCapture" reports the recorder's enabled devices
 * sorted by screen index, with the selected microphone appended. Each path throws
 * ApplicationException when its page is inactive, and any other action raises
 * ArgumentOutOfRangeException. DeviceInfo and VideoDeviceStatistics define the serialized shapes
 * and are filled from view models by their FromViewModel methods.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.Base.SoundSource;
using cymeRo.Base.VideoSource;
using cymeRo.Recorder.ViewModel;
using cymeRo.ViewModel;
using Newtonsoft.Json;

internal sealed class DeviceListHandler : ViewModelHostBase
{
    public DeviceListHandler(Dispatcher dispatcher, MainWindowViewModel mainWindowViewModel)
        : base(dispatcher, mainWindowViewModel)
    {
    }

    public override ApiResponse CreateProcessor(CallbackArgs args)
    {
        switch (args.Action)
        {
            case "listDevices":
                var listTask = InvokeTaskActionOnDispatcher(ListDevicesAsync);
                // Wait blocks the caller until the refresh and projection finish, so the result
                // can be returned synchronously like the startCapture branch. A failure inside the
                // task surfaces wrapped in an AggregateException.
                listTask.Wait();
                return listTask.Result;
            case "startCapture":
                return StartCapture();
            default:
                throw new ArgumentOutOfRangeException(nameof(args.Action));
        }
    }

    private async Task<ApiResponse> ListDevicesAsync()
    {
        var homePage = GetViewModel().HomePage;
        // The check runs before the refresh, so an inactive home page never triggers a device
        // scan.
        if (!homePage.IsActive)
            throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText036(), EncryptedResourceLoader.GetString(382305539)));

        var deviceListViewModel = homePage.DevicesViewModel;
        await deviceListViewModel.RefreshAvailableDevicesAsync();

        // Index is left null here because includeIndex is false, even for devices that have a
        // screen index.
        return ApiResponse.FromObject(deviceListViewModel.AvailableDevices.Select(dvm => DeviceInfo.FromViewModel(dvm, false)).ToArray());
    }

    private ApiResponse StartCapture()
    {
        return InvokeFuncOnDispatcher(() =>
        {
            var recorderViewmodel = GetViewModel().Recorder;
            if (!recorderViewmodel.IsActive)
                throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText036(), EncryptedResourceLoader.GetString(382306158)));
            var devices = recorderViewmodel.Devices.EnabledDevices;
            // Screen devices sort by Index, and every other device gets int.MaxValue and goes
            // last. OrderBy is stable, so ties keep their enabled-list order: indices 2, none, 0
            // become 0, 2, none.
            var orderedDevices = devices.OrderBy(dvm => dvm is IDeviceWithScreenViewModel dwi ? dwi.Index : int.MaxValue).ToList();
            if (recorderViewmodel.Setup.SelectedMicrophone != null)
                orderedDevices.Add(recorderViewmodel.Setup.SelectedMicrophone);
            return ApiResponse.FromObject(orderedDevices.Select(dvm => DeviceInfo.FromViewModel(dvm, true)).ToArray());
        });
    }

    private static string GetDeviceKind(ISourceBase source)
    {
        if (source is IVideoSource videoSource)
        {
            // A video source with at least one depth primary channel among its modes gets the
            // first kind string. All other video sources get the second.
            if (videoSource.SupportedModes.Any(mode => mode.PrimaryChannelDescriptor.IsDepth))
                return EncryptedResourceLoader.GetString(382304602);
            return EncryptedResourceLoader.GetString(382304615);
        }
        if (source is IGyroSource)
            return EncryptedResourceLoader.GetString(382304634);
        if (source is ISoundSource)
            return EncryptedResourceLoader.GetString(382304388);
        // A source of any other type yields null, and DeviceInfo.Kind stays null.
        return null;
    }

    private class DeviceInfo
    {
        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("index")]
        public int? Index { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("selected")]
        public bool Selected { get; set; }

        [JsonProperty("failed")]
        public bool Failed { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("statistics")]
        public VideoDeviceStatistics Statistics { get; set; }

        public static DeviceInfo FromViewModel(IDeviceViewModel dvm, bool includeIndex)
        {
            var res = new DeviceInfo
            {
                Kind = GetDeviceKind(dvm.Source),
                Model = dvm.ModelName,
                Id = dvm.Source.DevicePath,
                Selected = dvm.IsEnabled,
                Failed = dvm.IsErrorStatus
            };
            // Error stays null unless the device is in error status.
            if (dvm.IsErrorStatus)
                res.Error = dvm.Status;
            // Only startCapture passes includeIndex, and only screen devices have an index. The
            // zero-based Index becomes one-based, so 0 is reported as 1.
            if (includeIndex && dvm is IDeviceWithScreenViewModel m)
                res.Index = m.Index + 1;
            // Statistics are attached only for cameras that currently have a statistics view
            // model. Otherwise the field stays null.
            if (dvm is CameraViewModel cvm && cvm.Statistics != null)
            {
                res.Statistics = VideoDeviceStatistics.FromViewModel(cvm.Statistics);
            }
            return res;
        }
    }

    private class VideoDeviceStatistics
    {
        [JsonProperty("frameRate")]
        public double FrameRate { get; set; }

        [JsonProperty("frameDropsPerSecond")]
        public double FrameDropsPerSecond { get; set; }

        [JsonProperty("badFramesPerSecond")]
        public double BadFramesPerSecond { get; set; }

        [JsonProperty("totalFrameDrops")]
        public int TotalFrameDrops { get; set; }

        [JsonProperty("totalBadFrames")]
        public int TotalBadFrames { get; set; }

        [JsonProperty("backgroundAreaPercent")]
        public int? BackgroundAreaPercent { get; set; }

        public static VideoDeviceStatistics FromViewModel(VideoStatisticsViewModel svm)
        {
            var res = new VideoDeviceStatistics
            {
                FrameRate = svm.CurrentFramesPerSecond,
                FrameDropsPerSecond = svm.CurrentFrameDropsPerSecond,
                BadFramesPerSecond = svm.CurrentBadFramesPerSecond,
                TotalFrameDrops = svm.TotalFrameDrops,
                TotalBadFrames = svm.TotalBadFrames
            };
            // When the value is not a float (for example null), BackgroundAreaPercent stays null.
            // A fraction is scaled to a percent and rounded with Math.Round's default
            // midpoint-to-even rule, so 0.456 gives 45.6 and then 46.
            if (svm.CurrentBackgroundAreaPercentsValue is float v)
                res.BackgroundAreaPercent = (int)Math.Round(v * 100);
            return res;
        }
    }
}
