using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using cymeRo.Base.Statistics;
using cymeRo.Base.VideoSource;
using cymeRo.Core;
using cymeRo.Core.Recording;
using cymeRo.Recorder;
using cymeRo.Recorder.Bundles;
using cymeRo.Recorder.Settings;
using cymeRo.Recorder.ViewModel;
using cytaRia;
using Microsoft.Kinect;
using zalleLixDepthSensorCalibration;
using zensaNix;
using Xunit;

namespace cymeRo.Tests.Recorder
{
    /// <summary>
    /// The recorder under Mono, on the simulated devices that stream there: the depth-only Xtion (cymeRo.Xtion) and the
    /// OpenNI2 device the Xtion 2 provider (cymeRo.Xtion2) lists, with depth and colour. A camera streaming in a video mode
    /// needs a preview channel (WPF), which Mono can't load: the record stage is tested on a session given its
    /// mode without the preview. (With the Kinect tests: one of its recordings is on the simulated Kinect v1.)
    /// </summary>
    [Collection("Kinect")]
    public class RecorderTests
    {
        /// <summary>
        /// Continuations of the view models' awaits run on the dispatcher thread that created them, as in the
        /// program.
        /// </summary>
        sealed class DispatcherContext : SynchronizationContext
        {
            readonly DispatcherThread thread;
            public DispatcherContext(DispatcherThread thread) { this.thread = thread; }
            public override void Post(SendOrPostCallback d, object state) => thread.BeginInvoke(() => d(state));
        }

        static void OnDispatcher(Func<Task> body)
        {
            ServiceLocator.Register(new EventBus());
            ServiceLocator.Register<IAppInfo>(new BuildInfo());
            ServiceLocator.Register(new AssemblyResolver(AppDomain.CurrentDomain));
            ServiceLocator.Register<IEncoderProvider>(new DefaultPolicyFactory());
            using (var thread = new DispatcherThread())
            {
                Task task = null;
                thread.Invoke(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new DispatcherContext(thread));
                    task = body();
                });
                Assert.True(task.Wait(TimeSpan.FromMinutes(1)));
                task.GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The device list with the Xtion 2 camera type switched on (as the home page's camera types do; it is off
        /// by default) and off again afterwards.
        /// </summary>
        static async Task WithDeviceList(Func<DeviceListViewModel, Task> body)
        {
            var xtion2 = VideoSourceProviderBundle.GetInstance().GetProviders().Single(p => p.GetSourceType() == typeof(cymeRo.Xtion2.Xtion2VideoSourceProvider));
            xtion2.Refresh(out _);
            var devices = new DeviceListViewModel();
            try
            {
                await devices.RefreshAvailableDevicesAsync();
                await body(devices);
            }
            finally
            {
                devices.Dispose();
                xtion2.ReleaseEnumerator();
            }
        }

        static VideoMode DepthAndColour(IVideoSource source) => source.SupportedModes.First(m => m.HasSecondaryChannel);

        [Fact]
        public void DeviceListFindsTheTwoSimulatedCameras()
        {
            OnDispatcher(() => WithDeviceList(devices =>
            {
                // (The PS Eye is listed too while its tests, running beside these, have its driver file in place.)
                Assert.Equal(new[] { "ASUS Xtion 2", "ASUS Xtion" }, devices.AvailableCameras.Select(c => c.ModelName).Where(n => n.StartsWith("ASUS")));
                Assert.Empty(devices.EnabledCameras);
                devices.AvailableCameras.First(c => c.ModelName == "ASUS Xtion 2").IsEnabled = true;
                Assert.True(devices.AreEnabledCamerasCompatible);
                return Task.CompletedTask;
            }));
        }

        /// <summary>
        /// The background of the streaming camera is captured (its coordinate mapping updated and sampled as the
        /// background stage's controller does: the controller itself hands it on to the preview channels, WPF) and
        /// handed to the session; the recording session the record stage makes records both of its channels for two
        /// seconds with it and stops. The statistics the recorder wrote at the end: both channels of the camera, at
        /// its rate.
        /// </summary>
        static async Task RecordWithBackground(IVideoSource source, RecordingSession3 recorder, string file, string modelName)
        {
            Assert.True(source.StartStreaming());
            ((IDepthSensor)source).UpdateCoordinateMapping();
            var tracker = new VideoSourceTracker(new[] { source });
            tracker.Start();
            await Task.Delay(1000);
            tracker.Stop();
            recorder.SetFrameSources(tracker.GetChannelStates(recorder.GetSourceBundle().GetVideoSources(), recorder.GetSourceBundle().GetVideoRotations()));
            Assert.False(recorder.GetFrameSources().Single().GetPrimaryValue().IsEmpty());
            Assert.False(recorder.GetFrameSources().Single().GetSecondaryValue().IsEmpty());

            var record = new RecordStageViewModel(new RecorderSettings(), recorder, new BundleSourceController());
            record.DepthCompressionMethod = CompressionMethod.BackgroundSubtraction;
            record.DestinationFileName = file;
            VideoRecordStatistics statistics;
            // The recording session as the record stage starts and stops it (the stage's stop then makes the
            // results, whose record holds a WPF thumbnail).
            using (var session = new RecordingSession(recorder, record.DistributedRecording.OrderedSlaveClients, record.DistributedRecording.MasterChronometer, false))
            {
                Assert.True(session.TryValidateRecording(true, true));
                await Task.Run(() => session.DownloadAll());
                await Task.Run(() => session.RunRecording());
                Assert.True(recorder.IsRecording);
                await Task.Delay(2000);
                await Task.Run(() => session.CollectResults());
                Assert.False(recorder.IsRecording);
                statistics = session.GetLastRecordingArgs().Statistics;
            }
            Assert.Equal(new[] { modelName }, statistics.ModelNames);
            Assert.InRange(statistics.PrimaryStatistics.Single().FramesPerSecond.Average, 20, 35);
            Assert.InRange(statistics.SecondaryStatistics.Single().FramesPerSecond.Average, 20, 35);
        }

        /// <summary>
        /// The file reads back with a depth and a colour track, a frame in each for every recorded frame (two
        /// seconds at the camera's rate): the sizes of the colour frames stored.
        /// </summary>
        static List<int> ReadBack(string file)
        {
            using (var reader = new FrameReader(File.OpenRead(file), true))
            {
                Assert.InRange(reader.FrameCount, 40, 70);
                var entries = reader.GetRecordingInfo().GetFrameEntries();
                Assert.Equal(new[] { global::SensorType.Depth, global::SensorType.Color }, entries.Select(e => e.GetFrameInfo()).ToArray());
                var factory = new CodecFactory(new ImagingFactory());
                var depth = new DepthFrames();
                var colour = new ColourFrames();
                var tracks = new IDeviceInfo2[2];
                for (int t = 0; t < 2; t++)
                {
                    tracks[t] = factory.Create(t, 0, entries[t].GetFrameList()[0], reader.GetFrameReader().GetFrameList()[t].GetChildren()[0], false);
                    Assert.InRange(((DeviceSource)tracks[t]).GetDeviceState().FramesPerSecond.Average, 20, 35);
                }
                tracks[0].SetFrameSink(depth);
                tracks[1].SetFrameSink(colour);
                var colourSizes = new List<int>();
                for (int f = 0; reader.IsFrameAvailable(f); f++)
                {
                    foreach (var track in tracks)
                        track.SetDataReader(reader.GetFrameData());
                    reader.GetFrameData().GetRange(1, 0, out int size, out _);
                    colourSizes.Add(size);
                }
                Assert.Equal(reader.FrameCount, depth.Count);
                Assert.Equal(reader.FrameCount, colour.Count);
                return colourSizes;
            }
        }

        [Fact]
        public void CameraRecordedWithItsBackgroundReadsBackWithBothTracksAndStatistics()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ImageFileTypes.Default.Extension);
            OnDispatcher(() => WithDeviceList(devices => WithSession(devices, "ASUS Xtion 2", (source, recorder) => RecordWithBackground(source, recorder, file, "ASUS Xtion 2"))));
            ReadBack(file);
            File.Delete(file);
        }

        /// <summary>
        /// The Kinect v1 (its SDK installed, the simulated sensor plugged in) streams VGA Bayer colour: its background
        /// is captured and it records as the Xtion 2 does, and its colour track holds the Bayer frames, one byte a
        /// pixel.
        /// </summary>
        [Fact]
        public void KinectV1RecordedWithItsBackgroundKeepsItsBayerColourFrames()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ImageFileTypes.Default.Extension);
            SimulatedKinect.Connected = true;
            using (cymeRo.Tests.Kinect.KinectSdkTests.SdkInstalled("v1.8"))
                OnDispatcher(() => WithDeviceList(devices => WithSession(devices, "Kinect for Windows", (source, recorder) => RecordWithBackground(source, recorder, file, "Kinect for Windows"))));
            Assert.Equal(new[] { 640 * 480 }, ReadBack(file).Distinct());
            File.Delete(file);
        }

        /// <summary>
        /// The recorder reports its progress every second while it records, and no more once it stopped. (The
        /// session is driven as the record stage drives it, without the stage, whose own progress handler tells the
        /// window, WPF.)
        /// </summary>
        [Fact]
        public void ProgressIsReportedWhileRecordingAndStopsWithIt()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ImageFileTypes.Default.Extension);
            OnDispatcher(() => WithDeviceList(devices => WithSession(devices, "ASUS Xtion 2", async (source, recorder) =>
            {
                Assert.True(source.StartStreaming());
                recorder.SetFrameSources(new[] { TrackingState.Initial });
                recorder.DestinationFileName = file;
                int reports = 0;
                recorder.AddRecordingProgress((sender, e) => Interlocked.Increment(ref reports));
                using (var session = new RecordingSession(recorder, new SlaveConnection[0], Chronometers.FromNow(), false))
                {
                    Assert.True(session.TryValidateRecording(true, true));
                    await Task.Run(() => session.DownloadAll());
                    await Task.Run(() => session.RunRecording());
                    // Once a second: not once (the progress ended), nor for every frame written.
                    await Task.Delay(3000);
                    Assert.InRange(reports, 2, 4);
                    await Task.Run(() => session.CollectResults());
                }
                int reportsAtStop = reports;
                await Task.Delay(1500);
                Assert.Equal(reportsAtStop, reports);
            })));
            File.Delete(file);
        }

        /// <summary>
        /// A recording prepared (its file open) and stopped before it starts is let go: its file is closed and
        /// removed, and the recorder is idle with nothing prepared.
        /// </summary>
        [Fact]
        public void RecordingPreparedAndStoppedBeforeItStartsClosesItsFile()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ImageFileTypes.Default.Extension);
            OnDispatcher(() => WithDeviceList(devices => WithSession(devices, "ASUS Xtion 2", async (source, recorder) =>
            {
                recorder.SetFrameSources(new[] { TrackingState.Initial });
                await Task.Run(() => recorder.StartRecording(file, 30, CaptureOptions.LocalFullMaster, null));
                Assert.True(recorder.CheckRecordingFlag());
                recorder.StopRecording();
                Assert.False(recorder.CheckRecordingFlag());
                Assert.False(File.Exists(file));
            })));
            File.Delete(file);
        }

        /// <summary>
        /// Stopping a broadcast while only recording leaves the recording running; its stop then ends it as usual
        /// and tells that a broadcast can start again.
        /// </summary>
        [Fact]
        public void StoppingTheBroadcastWhileRecordingKeepsTheRecordingWhoseStopTellsTheReadiness()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ImageFileTypes.Default.Extension);
            OnDispatcher(() => WithDeviceList(devices => WithSession(devices, "ASUS Xtion 2", async (source, recorder) =>
            {
                Assert.True(source.StartStreaming());
                recorder.SetFrameSources(new[] { TrackingState.Initial });
                recorder.DestinationFileName = file;
                int readyChanges = 0;
                recorder.AddReadyChanged((sender, e) => readyChanges++);
                using (var session = new RecordingSession(recorder, new SlaveConnection[0], Chronometers.FromNow(), false))
                {
                    Assert.True(session.TryValidateRecording(true, true));
                    await Task.Run(() => session.DownloadAll());
                    await Task.Run(() => session.RunRecording());
                    Assert.False(recorder.CanStart());
                    recorder.StopBroadcasting();
                    Assert.True(recorder.IsRecording);
                    await Task.Delay(500);
                    await Task.Run(() => session.CollectResults());
                    Assert.NotNull(session.GetLastRecordingArgs());
                }
                Assert.False(recorder.IsRecording);
                Assert.True(recorder.CanStart());
                Assert.Equal(2, readyChanges);
            })));
            File.Delete(file);
        }

        /// <summary>
        /// Counts the frames a track decodes: depth as depth frames, colour as bitmaps.
        /// </summary>
        sealed class DepthFrames : IDepthFrameSink
        {
            public int Count;
            public void PushFrame(IBufferedFrameSource frame, VideoRotation rotation) => Count++;
        }

        sealed class ColourFrames : IBitmapSink
        {
            public int Count;
            public void Submit(IBitmapInfoProvider bitmap) => Count++;
        }

        [Fact]
        public void PropertySetInSetupIsSavedAndRestoredOnTheNextSession()
        {
            OnDispatcher(() => WithDeviceList(async devices =>
            {
                var settings = new RecorderSettings();
                var setup = new SetupStageViewModel(devices, settings, new RecorderSession());
                await devices.RefreshAvailableDevicesAsync();
                var camera = devices.AvailableCameras.Single(c => c.ModelName == "ASUS Xtion 2");
                var saved = settings.Cameras.Single(s => s.DevicePath == camera.Source.DevicePath);
                var autoExposure = camera.Properties.Single(p => p.Label == "Auto Exposure");
                var manager = new CameraSettingsManager(setup);
                manager.StartManagingCamera(camera);

                // First session: the camera starts, its saved properties (none yet) are applied, then one is set.
                // The settings take the camera's properties on a worker thread: they are read once that is done.
                var invalidated = new SemaphoreSlim(0);
                Assert.True(camera.Source.Init(DepthAndColour(camera.Source)));
                camera.PropertiesInvalidated += (sender, e) => invalidated.Release();
                manager.ApplyToCamera(camera, DeviceSettingsApplication.AfterChangeMode);
                Assert.True(await invalidated.WaitAsync(5000));
                autoExposure.Value = false;
                // The manager stores the values on thread-pool threads, under the settings' lock.
                bool Saved() { lock (saved) return saved.Properties.Any(p => p.Name == "Auto Exposure" && Equals(p.Value, false)); }
                for (int i = 0; i < 100 && !Saved(); i++)
                    await Task.Delay(50);
                Assert.True(Saved());

                // Next session: the camera starts again (with its default, as a camera plugged in anew), and gets
                // the saved value back.
                // (A closed camera's properties aren't saved: late notices of the first session change nothing.)
                camera.Source.Deinit();
                await Task.Delay(200);
                Assert.True(camera.Source.Init(DepthAndColour(camera.Source)));
                camera.Source.SetProperty(autoExposure.Property, true);
                manager.ApplyToCamera(camera, DeviceSettingsApplication.AfterChangeMode);
                Assert.Equal(false, autoExposure.Value);
                camera.Source.Deinit();
            }));
        }

        [Fact]
        public void RecordingOrCapturingTheBackgroundWithNoDeviceSelectedGivesTheRecordersMessage()
        {
            OnDispatcher(() => WithDeviceList(async devices =>
            {
                var recorder = new RecorderViewModel(devices);
                ((IActivationState)recorder).Activate();
                await recorder.WaitTillDevicesAreStreamingAsync();
                Assert.Equal(RecorderStage.Setup, recorder.CurrentStage);
                recorder.CurrentStage = RecorderStage.Background;
                var refused = await Assert.ThrowsAsync<ApplicationException>(() => recorder.Background.EvaluateBackgroundAsync(true));
                Assert.Equal(EncryptedResourceLoader.GetString(382286258), refused.Message);
                Assert.False(recorder.Background.IsEvaluating);
                recorder.CurrentStage = RecorderStage.Record;
                var error = await Assert.ThrowsAsync<ApplicationException>(() => recorder.Record.StartRecordingAsync(true, false));
                Assert.Equal(EncryptedResourceLoader.GetString(382286258), error.Message);
                Assert.False(recorder.Record.IsRecording);
                Assert.True(((IActivationState)recorder).CanSuspend());
                await recorder.WaitTillDevicesAreStreamingAsync();
                recorder.Dispose();
            }));
        }

        /// <summary>
        /// The recorder keeps its settings across runs: a camera property and the output folder set in one recorder
        /// are saved as it is left and read by the next recorder. Settings that can't be read give the defaults.
        /// </summary>
        [Fact]
        public void SettingsSavedAsTheRecorderIsLeftAreReadByTheNextRecorder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            OnDispatcher(() => WithDeviceList(async devices =>
            {
                var recorder = new RecorderViewModel(devices);
                await devices.RefreshAvailableDevicesAsync();
                var camera = devices.AvailableCameras.Single(c => c.ModelName == "ASUS Xtion 2");
                CameraSettings Saved(RecorderViewModel r)
                {
                    CameraSettings result = null;
                    r.Setup.AccessSettings(all => result = all.Single(s => s.DevicePath == camera.Source.DevicePath && s.ModelName == camera.Source.ModelName));
                    return result;
                }
                bool AutoExposureOff(RecorderViewModel r) { lock (Saved(r)) return Saved(r).Properties.Any(p => p.Name == "Auto Exposure" && Equals(p.Value, false)); }

                // The setup stage manages the listed camera: its property set while it runs is taken into the settings
                // (on thread-pool threads).
                Assert.True(camera.Source.Init(DepthAndColour(camera.Source)));
                camera.Properties.Single(p => p.Label == "Auto Exposure").Value = false;
                for (int i = 0; i < 100 && !AutoExposureOff(recorder); i++)
                    await Task.Delay(50);
                Assert.True(AutoExposureOff(recorder));
                camera.Source.Deinit();
                recorder.Record.DestinationFileName = Path.Combine(folder, "take.rec");

                // Entered and left: saved.
                ((IActivationState)recorder).Activate();
                await recorder.WaitTillDevicesAreStreamingAsync();
                Assert.True(((IActivationState)recorder).CanSuspend());
                await recorder.WaitTillDevicesAreStreamingAsync();

                var next = new RecorderViewModel(devices);
                Assert.Equal(folder, Path.GetDirectoryName(next.Record.DestinationFileName));
                Assert.True(AutoExposureOff(next));

                File.WriteAllText(RecorderViewModel.SettingsFileName, "<RecorderSettings");
                Assert.Equal(RecordingSession3.DefaultFilePath, new RecorderViewModel(devices).Record.DestinationFileName);
                recorder.Dispose();
            }));
        }

        /// <summary>
        /// The microphone chosen is kept in the recorder's settings and chosen again when the device list lists it
        /// anew; one no longer chosen isn't. (This machine has no capture device: the microphone is listed as the
        /// device list lists the sound provider's microphones.)
        /// </summary>
        [Fact]
        public void MicrophoneChosenIsChosenAgainWhenListedAnew()
        {
            OnDispatcher(() => WithDeviceList(devices =>
            {
                var recorder = new RecorderViewModel(devices);
                var list = typeof(DeviceListViewModel).GetMethod("SetNewDeviceViewModels", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                MicrophoneViewModel Listed()
                {
                    var microphone = new MicrophoneViewModel(new cymeRo.Microphone.MicrophoneSoundSource(0, "Microphone", 2));
                    list.Invoke(devices, new object[] { devices.AvailableDevices.Where(d => !(d is MicrophoneViewModel)).Concat(new[] { microphone }).ToArray() });
                    return microphone;
                }

                var microphone1 = Listed();
                Assert.False(microphone1.IsEnabled);
                microphone1.IsEnabled = true;
                var microphone2 = Listed();
                Assert.True(microphone2.IsEnabled);
                microphone2.IsEnabled = false;
                Assert.False(Listed().IsEnabled);
                recorder.Dispose();
                return Task.CompletedTask;
            }));
        }

        /// <summary>
        /// The recorder's session of the camera, initialised in its depth and colour mode. The bundle's mode is
        /// stored as selecting it would, without the WPF preview channels selecting builds.
        /// </summary>
        static async Task WithSession(DeviceListViewModel devices, string modelName, Func<IVideoSource, RecordingSession3, Task> body)
        {
            var source = devices.AvailableCameras.Single(c => c.ModelName == modelName).Source;
            var video = new VideoSourceBundle(new[] { source }, ChannelConfiguration.GetPipelineFactory(), VideoRotation.None);
            typeof(VideoSourceBundle).GetField("_memorizedCompoundVideoMode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(video, new CompoundVideoMode(new[] { DepthAndColour(source) }));
            Assert.True(source.Init(DepthAndColour(source)));
            var recorder = new RecordingSession3();
            recorder.SetSourceBundle(new SourceBundleInfo(video, new GyroSourceManager(new cymeRo.Base.GyroSource.IGyroSource[0]), new SoundSourceSwitcher(new cymeRo.Base.SoundSource.ISoundSource[0])));
            try
            {
                await body(source, recorder);
            }
            finally
            {
                recorder.Dispose();
                video.Dispose();
            }
        }

        /// <summary>
        /// The record stage starts recording the camera (started, with its background) into a folder under a
        /// regular file.
        /// </summary>
        [Fact]
        public void RecordingIntoAFolderThatCantBeWrittenGivesTheRecordersMessage()
        {
            string file = Path.GetTempFileName();
            OnDispatcher(() => WithDeviceList(devices => WithSession(devices, "ASUS Xtion 2", async (source, recorder) =>
            {
                var record = new RecordStageViewModel(new RecorderSettings(), recorder, new BundleSourceController());
                recorder.SetFrameSources(new[] { TrackingState.Initial });
                record.DestinationFileName = Path.Combine(file, "sub", "x.rec");
                var error = await Assert.ThrowsAsync<ApplicationException>(() => record.StartRecordingAsync(true, true));
                Assert.IsAssignableFrom<IOException>(error.InnerException);
                Assert.Equal(string.Format(EncryptedResourceLoader.GetString(382287617), error.InnerException.Message), error.Message);
                Assert.False(record.IsRecording);
                Assert.False(recorder.IsRecording);
            })));
            File.Delete(file);
        }
    }
}
