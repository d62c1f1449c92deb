using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using cymeRo.Base.VideoSource;
using cymeRo.PsEye;
using Xunit;

namespace cymeRo.Tests.PsEye
{
    /// <summary>
    /// The provider as the program creates it, over the one simulated camera of the WinUSBNet stand-in.
    /// The provider and its enumerator are one per process, so these tests share the camera.
    /// </summary>
    public class PsEyeProviderTests
    {
        // The driver file the provider looks for (Program Files is empty under Mono: relative to the working folder).
        static readonly string driverFile = Path.Combine(
            Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles),
            @"jaldeRo\PS Eye Driver\PlayStation3_Eye_zalleLix-" + (Environment.Is64BitOperatingSystem ? "x64" : "x86") + ".inf");

        static IVideoSource OpenSimulatedCamera()
        {
            File.WriteAllText(driverFile, string.Empty);
            try
            {
                string message;
                Assert.Equal(ProviderAvailability.Installed, PsEyeVideoSourceProvider.Instance.CheckAvailability(out message));
                return Assert.Single(PsEyeVideoSourceProvider.Instance.TryGetEnumerator().Enumerate());
            }
            finally
            {
                File.Delete(driverFile);
            }
        }

        [Fact]
        public void WithoutTheDriverTheProviderSaysHowToInstallIt()
        {
            File.Delete(driverFile);
            string message;
            Assert.Equal(ProviderAvailability.NotInstalled, PsEyeVideoSourceProvider.Instance.CheckAvailability(out message));
            Assert.StartsWith("The required driver doesn't installed.", message);
        }

        [Theory]
        [InlineData(640, VideoFormat.BayerGrbg, 640 * 480)]
        [InlineData(320, VideoFormat.Yuyv, 320 * 240 * 2)]
        public void TheCameraStreamsFramesOfItsModeUntilStopped(int width, VideoFormat format, int frameSize)
        {
            var source = OpenSimulatedCamera();
            var mode = source.SupportedModes.First(m => m.PrimaryChannelDescriptor.Format == format && m.FramesPerSecond == 60);
            var frames = new List<FrameReadyArgs>();
            var enough = new ManualResetEventSlim();
            EventHandler<FrameReadyArgs> onFrame = (sender, e) =>
            {
                lock (frames)
                {
                    frames.Add(e);
                    if (frames.Count(f => f.DataOrNull != null) >= 3)
                        enough.Set();
                }
            };

            Assert.True(source.Init(mode));
            Assert.Equal(VideoSourceStatus.Initialized, source.Status);
            source.PrimaryFrameReady += onFrame;
            Assert.True(source.StartStreaming());
            Assert.Equal(VideoSourceStatus.Streaming, source.Status);
            Assert.True(enough.Wait(TimeSpan.FromSeconds(30)));
            source.StopStreaming();
            source.PrimaryFrameReady -= onFrame;
            Assert.Equal(VideoSourceStatus.Initialized, source.Status);
            source.Deinit();
            Assert.Equal(VideoSourceStatus.Ready, source.Status);

            lock (frames)
            {
                var delivered = frames.Where(f => f.DataOrNull != null).ToList();
                Assert.All(delivered, f =>
                {
                    Assert.Equal(new VideoResolution(width, width * 3 / 4), f.Resolution);
                    Assert.Equal(format, f.Format);
                    Assert.Equal(frameSize, f.DataLength);
                });
                // Numbered from the device's timestamps; the first 30 frames are thrown away.
                var numbers = delivered.Select(f => f.FrameNumber.Value).ToList();
                Assert.Equal(numbers.Count, numbers.Distinct().Count());
                Assert.True(numbers.Min() >= 29);
            }
        }

        [Fact]
        public void GainIsSetOnlyByHandAndWithinItsRange()
        {
            var source = OpenSimulatedCamera();
            Assert.True(source.Init(source.DefaultMode));
            Assert.True(source.SetProperty(PsEyeProperties.AutoGain, true));

            Assert.Equal(20, Convert.ToInt32(source.GetProperty(PsEyeProperties.Gain)));
            Assert.False(source.IsPropertyEnabled(PsEyeProperties.Gain));
            Assert.False(source.SetProperty(PsEyeProperties.Gain, 30));
            Assert.True(source.SetProperty(PsEyeProperties.AutoGain, false));
            Assert.True(source.SetProperty(PsEyeProperties.Gain, 30));
            Assert.Equal(30, Convert.ToInt32(source.GetProperty(PsEyeProperties.Gain)));
            Assert.False(source.SetProperty(PsEyeProperties.Gain, 64));
            Assert.Equal(30, Convert.ToInt32(source.GetProperty(PsEyeProperties.Gain)));

            Assert.True(source.SetProperty(PsEyeProperties.Gain, 20));
            Assert.True(source.SetProperty(PsEyeProperties.AutoGain, true));
            source.Deinit();
        }

        [Fact]
        public void CalibrationDarkeningLocksGainAndGivesTheUsersValuesBack()
        {
            var source = OpenSimulatedCamera();
            Assert.True(source.Init(source.DefaultMode));
            Assert.True(source.SetProperty(PsEyeProperties.AutoGain, false));
            Assert.True(source.SetProperty(PsEyeProperties.Exposure, 200));

            Assert.True(source.SetProperty(PsEyeProperties.CalibrationDarkening, DarkeningMode.High));
            Assert.False(source.IsPropertyEnabled(PsEyeProperties.Exposure));
            Assert.False(source.SetProperty(PsEyeProperties.Exposure, 100));
            Assert.Equal(200, Convert.ToInt32(source.GetProperty(PsEyeProperties.Exposure)));

            Assert.True(source.SetProperty(PsEyeProperties.CalibrationDarkening, DarkeningMode.None));
            Assert.True(source.IsPropertyEnabled(PsEyeProperties.Exposure));
            Assert.Equal(200, Convert.ToInt32(source.GetProperty(PsEyeProperties.Exposure)));
            Assert.False((bool)source.GetProperty(PsEyeProperties.AutoGain));

            Assert.True(source.SetProperty(PsEyeProperties.Exposure, 120));
            Assert.True(source.SetProperty(PsEyeProperties.AutoGain, true));
            source.Deinit();
        }

        [Fact]
        public void AModeTheCameraLacksFailsTheSourceUntilItIsInitAgain()
        {
            var source = OpenSimulatedCamera();
            var hd = new VideoMode(30, new ChannelDescriptor(VideoFormat.Yuyv, VideoResolution.HD720));

            Assert.False(source.Init(hd));
            Assert.Equal(VideoSourceStatus.Error, source.Status);
            Assert.Equal("The mode is not supported.", source.ErrorMessage);

            Assert.True(source.Init(source.DefaultMode));
            Assert.Equal(VideoSourceStatus.Initialized, source.Status);
            source.Deinit();
        }
    }
}
