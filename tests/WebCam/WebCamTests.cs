using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using cymeRo.WebCam;
using DirectShowLib;
using Xunit;
using zensaNix;

namespace cymeRo.Tests.WebCam
{
    public class WebCamTests
    {
        static readonly Guid UnknownSubType = new Guid("00000000-0000-0010-8000-00AA00389B71");

        static WebCamDev.ModeInfo Info(int width, int height, long avgTimePerFrame, Guid subType)
        {
            return new WebCamDev.ModeInfo
            {
                Width = width, Height = height, AvgTimePerFrame = avgTimePerFrame, SubType = subType,
                BitCount = 16, FrameSizeInBytes = width * height * 2
            };
        }

        static string Describe(KeyValuePair<VideoMode, WebCamDev.ModeInfo> pair)
        {
            var channel = pair.Key.PrimaryChannelDescriptor;
            return $"{channel.Resolution.Width}x{channel.Resolution.Height} {channel.Format} {pair.Key.FramesPerSecond} {pair.Value.AvgTimePerFrame}";
        }

        [Fact]
        public void ProviderNeedsNoInstallationAndFindsNoWebCamWithoutDirectShow()
        {
            // The program takes the provider from its one public static field.
            var provider = (WebCamVideoSourceProvider)typeof(WebCamVideoSourceProvider)
                .GetFields(BindingFlags.Public | BindingFlags.Static).Single().GetValue(null);

            Assert.Equal(ProviderAvailability.NoInstallationRequired, provider.CheckAvailability(out var message));
            Assert.Equal(string.Empty, message);
            Assert.Equal("Web cameras", provider.Name);

            var enumerator = provider.TryGetEnumerator();
            Assert.Empty(enumerator.Enumerate());
            Assert.False(provider.IsThereKinect2WebCam);
            Assert.False(enumerator.IsThereXtion2WebCam);
            Assert.Null(provider.CreateAstraVideoSource(@"\\?\usb#vid_2bc5&pid_0401#1&0&1#{c3b5f022-5a42-1980-1909-ea72095601b1}"));
            Assert.Same(enumerator, provider.TryGetEnumerator());
        }

        [Theory]
        [InlineData("QuickCam Pro 9000", "Logitech QuickCam")]
        [InlineData("QuickCam C922", "Logitech QuickCam")]
        [InlineData("HD Pro Webcam C922", "Logitech C922")]
        [InlineData("Logitech brio", "Logitech Brio")]
        [InlineData("Integrated Camera", "Generic web camera")]
        public void DeviceModelsMatchTheModelName(string modelName, string expected)
        {
            Assert.Equal(expected, DeviceModels.GetByModelName(modelName).Name);
        }

        [Fact]
        public void ModelPicturesAreResourcesOfThePart()
        {
            var assembly = typeof(WebCamVideoSourceProvider).Assembly;
            var keys = new List<string>();
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream("cymeRo.WebCam.g.resources")))
            {
                foreach (DictionaryEntry entry in reader)
                    keys.Add((string)entry.Key);
            }

            foreach (var model in WebCamVideoSourceProvider.Instance.SupportedDevices)
            {
                var prefix = "/cymeRo.WebCam;component/";
                Assert.StartsWith(prefix, model.ImageResourceName);
                Assert.Contains(model.ImageResourceName.Substring(prefix.Length).ToLowerInvariant(), keys);
            }
            Assert.False(string.IsNullOrEmpty(DeviceModels.GenericWebCamera.ConnectionInstruction));
        }

        [Fact]
        public void ModesAreMergedDerivedAndFilteredAsForABrio()
        {
            var infos = new[]
            {
                Info(1280, 720, 333333, MediaSubType.YUY2),
                Info(1280, 720, 333333, MediaSubType.MJPG),
                Info(320, 240, 333333, MediaSubType.MJPG),
                Info(640, 480, 666666, MediaSubType.YUY2),
                Info(800, 600, 333333, UnknownSubType),
            };

            var pairs = infos
                .SelectVideoModeAndModeInfoPairs()
                .AddCustomFpsForResolutionIfNeeded(VideoResolution.HD720, 60, 30)
                .RemoveLowFpsIfNeeded()
                .RemoveLowResolutionsIfNeeded()
                .ToList();

            // MJPG wins over YUY2 at the same size and rate; the unknown subtype is dropped; 60 fps
            // is derived from 30; with 60 fps on offer 15 fps goes; QVGA goes beside a faster HD mode.
            Assert.Equal(
                new[] { "1280x720 Jpeg 30 333333", "1280x720 Jpeg 60 166666" },
                pairs.Select(Describe).OrderBy(s => s));
            Assert.All(pairs, p => Assert.Equal(MediaSubType.MJPG, p.Value.SubType));
        }

        [Fact]
        public void ModesAreNotDerivedOrDroppedWhenNotNeeded()
        {
            var pairs = new[]
            {
                Info(1280, 720, 333333, MediaSubType.YUY2),
                Info(1280, 720, 169491, MediaSubType.YUY2),
                Info(320, 240, 166666, MediaSubType.YUY2),
            }.SelectVideoModeAndModeInfoPairs();

            // 59 fps is within 2 fps of 60, so nothing is derived; the fastest mode, in QVGA, stays
            // (the filter once read its own output and never ended).
            Assert.Same(pairs, pairs.AddCustomFpsForResolutionIfNeeded(VideoResolution.HD720, 60, 30));
            Assert.Equal(3, pairs.RemoveLowResolutionsIfNeeded().Count());
        }

        [Fact]
        public void QuickCamGetsQvgaBesideVga()
        {
            var pairs = new[] { Info(640, 480, 333333, MediaSubType.YUY2) }.SelectVideoModeAndModeInfoPairs();

            var withQvga = pairs.AddQvgaResolutionIfNeeded().ToList();

            Assert.Equal(new[] { "640x480 Yuyv 30 333333", "320x240 Yuyv 30 333333" }, withQvga.Select(Describe));
            Assert.Same(withQvga, withQvga.AddQvgaResolutionIfNeeded());
        }

        [Fact]
        public void PropertiesAreBuiltFromTheControlRanges()
        {
            var both = new WebCamDev.PropertyInfo { Min = 0, Max = 255, Step = 1, DefaultValue = 128, SupportAuto = true, SupportManual = true };
            var props = both.GetPropertiesByInfo(VideoProcAmpProperty.WhiteBalance).ToList();

            Assert.Equal(2, props.Count);
            var auto = Assert.IsType<BooleanProperty>(props[0].Key);
            Assert.Equal("Auto White Balance", auto.Name);
            Assert.Equal(true, auto.DefaultValue);
            var range = Assert.IsType<RangeProperty>(props[1].Key);
            Assert.Equal("White Balance", range.Name);
            Assert.Equal(new[] { 0, 255, 1, 128 }, new[] { range.MinValue, range.MaxValue, range.Step, (int)range.DefaultValue });
            Assert.Same(auto, range.AutoModeProperty);
            Assert.All(props, p => Assert.Equal(VideoProcAmpProperty.WhiteBalance, p.Value));

            var onOff = new WebCamDev.PropertyInfo { Min = 0, Max = 1, Step = 1, DefaultValue = 1, SupportManual = true };
            var choice = Assert.IsType<EnumerationProperty>(Assert.Single(onOff.GetPropertiesByInfo(CameraControlProperty.Focus)).Key);
            Assert.Equal(new[] { "Off", "On" }, choice.AllValues.Select(choice.FormatValue));
            Assert.Null(choice.AutoModeProperty);

            Assert.Empty(default(WebCamDev.PropertyInfo).GetPropertiesByInfo(CameraControlProperty.Zoom));
        }

        static FrameReadyArgs Register(cymeRo.WebCam.FrameBuffer buffer, byte[] frame, double timeStamp)
        {
            FrameReadyArgs args = null;
            buffer.FrameReady += (s, e) => args = e;
            var handle = GCHandle.Alloc(frame, GCHandleType.Pinned);
            try
            {
                buffer.RegisterFrame(timeStamp, handle.AddrOfPinnedObject(), frame.Length);
            }
            finally
            {
                handle.Free();
            }
            return args;
        }

        [Fact]
        public void ImmediateBufferCopiesFramesAndTurnsBitmapsUpright()
        {
            var yuyv = Register(new ImmediateBuffer(8, new VideoResolution(2, 2), VideoFormat.Yuyv),
                new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 1.2346);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, yuyv.DataOrNull.Take(yuyv.DataLength));
            Assert.Equal(1235, yuyv.TimeMilliseconds);
            Assert.Equal(VideoFormat.Yuyv, yuyv.Format);

            // DirectShow's RGB24 rows run bottom-up: the buffer turns them over.
            var bgr = Register(new ImmediateBuffer(6, new VideoResolution(1, 2), VideoFormat.BitmapBgr24),
                new byte[] { 1, 2, 3, 4, 5, 6 }, 0);
            Assert.Equal(new byte[] { 4, 5, 6, 1, 2, 3 }, bgr.DataOrNull);

            // A frame larger than the buffer is passed on empty.
            var tooLarge = Register(new ImmediateBuffer(4, new VideoResolution(2, 1), VideoFormat.Yuyv), new byte[8], 0);
            Assert.Equal(0, tooLarge.DataLength);
        }

        sealed class LostDeviceEvents : IMediaEventEx
        {
            public int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout)
            {
                lEventCode = EventCode.DeviceLost;
                lParam1 = lParam2 = IntPtr.Zero;
                return 0;
            }
        }

        [Fact]
        public void DeviceLostDoesNotDeadlockACallThatHoldsTheLockAndWaitsForTheDispatcher()
        {
            using (var dispatcherThread = new DispatcherThread())
            {
                // Without DirectShow the source opens in Error; it is set Ready with a device whose graph reports loss.
                var source = new WebCamVideoSource(new DsDevice(), dispatcherThread, false);
                var fields = BindingFlags.NonPublic | BindingFlags.Instance;
                var device = new WebCamDev(new DsDevice(), false, false);
                typeof(WebCamDev).GetField("mediaEvent", fields).SetValue(device, new LostDeviceEvents());
                var timer = (DispatcherTimer)typeof(WebCamVideoSource).GetField("dispatcherTimer", fields).GetValue(source);
                var tick = typeof(WebCamVideoSource).GetMethod("OnDispatcherTimer", fields);
                var syncRoot = typeof(WebCamVideoSource).GetField("syncRoot", fields).GetValue(source);
                ((StatusAndErrorMessagePair<VideoSourceStatus>)typeof(WebCamVideoSource).GetField("statusAndErrorPair", fields).GetValue(source))
                    .SetNonErrorStatus(VideoSourceStatus.Ready);
                timer.Tag = device;

                // The loss is seen on the dispatcher while Dispose holds the lock and waits for the dispatcher.
                var disposed = Task.Run(() =>
                {
                    lock (syncRoot)
                    {
                        dispatcherThread.Invoke(() => tick.Invoke(source, new object[] { timer, EventArgs.Empty }));
                        Thread.Sleep(200);
                        source.Dispose();
                    }
                });

                Assert.True(disposed.Wait(TimeSpan.FromSeconds(5)));
                Assert.Equal(VideoSourceStatus.Unknown, source.Status);
            }
        }

        sealed class PagesThatDisposeTheSource : IBaseFilter, ISpecifyPropertyPages
        {
            public Action WhileOpen;

            public int GetPages(out DsCAUUID pPages)
            {
                pPages = default;
                WhileOpen();
                return 1;
            }
        }

        [Fact]
        public void C922PropertyDialogClosedAfterTheSourceWasDisposedReturnsWithoutThrowing()
        {
            using (var dispatcherThread = new DispatcherThread())
            {
                var fields = BindingFlags.NonPublic | BindingFlags.Instance;
                var c922 = new DsDevice();
                typeof(DsDevice).GetProperty("Name").SetValue(c922, "HD Pro Webcam C922");
                var source = new WebCamVideoSource(c922, dispatcherThread, false);

                // The source is disposed while its dialog is open.
                var device = new WebCamDev(new DsDevice(), false, false);
                typeof(WebCamDev).GetField("sourceFilter", fields).SetValue(device, new PagesThatDisposeTheSource { WhileOpen = source.Dispose });
                typeof(WebCamVideoSource).GetField("webCamDev", fields).SetValue(source, device);

                Assert.False(source.ShowBuiltInPropertyDialog(IntPtr.Zero, 0, 0));
                Assert.Equal(VideoSourceStatus.Unknown, source.Status);
            }
        }

        [Fact]
        public void UniformTempoBufferReleasesFramesAtTheirCaptureSpacing()
        {
            var raised = new List<(long time, byte first, double elapsedMs)>();
            var allRaised = new ManualResetEventSlim();
            var stopwatch = Stopwatch.StartNew();
            var buffer = new UniformTempoBuffer(2, new VideoResolution(1, 1), VideoFormat.Yuyv);
            buffer.FrameReady += (s, e) =>
            {
                lock (raised)
                {
                    raised.Add((e.TimeMilliseconds, e.DataOrNull[0], stopwatch.Elapsed.TotalMilliseconds));
                    if (raised.Count == 3)
                        allRaised.Set();
                }
            };
            try
            {
                // Three frames captured 20 ms apart arrive together.
                for (byte i = 0; i < 3; i++)
                {
                    var handle = GCHandle.Alloc(new byte[] { i, i }, GCHandleType.Pinned);
                    buffer.RegisterFrame(i * 0.02, handle.AddrOfPinnedObject(), 2);
                    handle.Free();
                }

                Assert.True(allRaised.Wait(TimeSpan.FromSeconds(5)));
                lock (raised)
                {
                    Assert.Equal(new long[] { 0, 20, 40 }, raised.Select(r => r.time));
                    Assert.Equal(new byte[] { 0, 1, 2 }, raised.Select(r => r.first));
                    Assert.True(raised[2].elapsedMs >= 39, $"last frame raised after {raised[2].elapsedMs} ms");
                }
            }
            finally
            {
                buffer.Dispose();
            }
        }
    }
}
