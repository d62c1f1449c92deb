using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using K4AdotNet.Sensor;
using Xunit;
using TaskStatus = cymeRo.Core.Tasks.TaskStatus;

namespace cymeRo.Tests.Converter
{
    /// <summary>
    /// Conversions as the video converter queues them: a ConversionTask over the converter that the module picks for
    /// the source (KinectRecorder for Azure Kinect recordings, else BackgroundFrameReader over FFmpeg). The module
    /// itself holds a WPF preview bitmap, which Mono lacks.
    /// </summary>
    [Collection("K4A device")]
    public class ConverterTests
    {
        static string TempPath(string extension) => Path.Combine(Path.GetTempPath(), "conv-" + Guid.NewGuid().ToString("N") + extension);

        static ConversionTask CreateTask(string source, string destination, bool azureKinect = true)
        {
            return new ConversionTask(source, destination,
                () => azureKinect ? new KinectRecorder(source, destination, 80) : (IRecordingBuffer)new BackgroundFrameReader(source, destination, 80), false);
        }

        /// <summary>
        /// A depth-only recording of the simulated Azure Kinect through the stand-in's recorder.
        /// </summary>
        static string RecordAzureKinect(int frames)
        {
            var path = TempPath(".mkv");
            Assert.True(Device.TryOpen(out var device, 0));
            using (device)
            {
                var config = new DeviceConfiguration { DepthMode = DepthMode.NarrowView2x2Binned, ColorResolution = ColorResolution.Off, CameraFps = FrameRate.Thirty };
                device.StartCameras(config);
                using (var recorder = new K4AdotNet.Record.Recorder(path, device, config))
                {
                    recorder.WriteHeader();
                    for (int written = 0; written < frames;)
                    {
                        if (device.TryGetCapture(out var capture))
                        {
                            using (capture)
                                recorder.WriteCapture(capture);
                            written++;
                        }
                    }
                }
                device.StopCameras();
            }
            return path;
        }

        [Fact]
        public void AzureKinectRecordingConvertsIntoARecordingThatReadsBack()
        {
            var source = RecordAzureKinect(4);
            var destination = TempPath(".rec");
            try
            {
                var task = CreateTask(source, destination);
                Assert.True(task.Start().Wait(30000));
                Assert.True(task.GetCompletion().Result, task.ErrorMessage);
                Assert.Equal(TaskStatus.Completed, task.Status);

                using (var reader = new FrameReader(File.OpenRead(destination), true))
                {
                    Assert.Equal(4, reader.FrameCount);
                    var info = reader.GetRecordingInfo();
                    Assert.Equal(30, info.FramesPerSecond);
                    Assert.Equal(SensorType.Depth, info.GetFrameEntries().Single().GetFrameInfo());
                    var entry = info.GetFrameEntries()[0].GetFrameList()[0];
                    var depth = (DeviceSource)new CodecFactory(null).Create(0, 0, entry, reader.GetFrameReader().GetFrameList()[0].GetChildren()[0], false);
                    Assert.Equal((320, 288), (depth.GetSettingsWidth(), depth.GetSettingsHeight()));
                }
            }
            finally
            {
                File.Delete(source);
                File.Delete(destination);
            }
        }

        /// <summary>
        /// The converter's queue: a task waits, unstarted, until the one before it has ended; a task disposed while
        /// it waits (the queue cleared) is cancelled and never runs.
        /// </summary>
        [Fact]
        public void QueuedTasksRunInOrderReportingProgressAndAClearedOneIsCancelled()
        {
            var sources = new[] { RecordAzureKinect(3), RecordAzureKinect(3), RecordAzureKinect(3) };
            var destinations = sources.Select(s => TempPath(".rec")).ToArray();
            try
            {
                var tasks = sources.Select((s, i) => CreateTask(s, destinations[i])).ToArray();
                // Each update of the second task, with the first task's status at that moment.
                var secondUpdates = new List<(double, TaskStatus)>();
                tasks[1].StatusUpdated += (sender, e) => { lock (secondUpdates) secondUpdates.Add((tasks[1].Progress, tasks[0].Status)); };

                var first = tasks[0].Start();
                Assert.Equal(TaskStatus.Enqueued, tasks[1].Status);
                Assert.True(first.ContinueWith(_ => tasks[1].Start()).Unwrap().Wait(30000));
                ((IDisposable)tasks[2]).Dispose();

                Assert.True(tasks[0].GetCompletion().Result && tasks[1].GetCompletion().Result);
                Assert.Equal((1d, 1d), (tasks[0].Progress, tasks[1].Progress));
                lock (secondUpdates)
                {
                    Assert.Contains(secondUpdates, u => u.Item1 > 0);
                    Assert.All(secondUpdates, u => Assert.Equal(TaskStatus.Completed, u.Item2));
                }
                Assert.True(File.Exists(destinations[1]));

                Assert.Equal(TaskStatus.Error, tasks[2].Status);
                Assert.True(tasks[2].IsAborted());
                Assert.False(tasks[2].GetCompletion().Result);
                Assert.False(File.Exists(destinations[2]));
            }
            finally
            {
                foreach (var path in sources.Concat(destinations))
                    File.Delete(path);
            }
        }

        [Fact]
        public void CancellingStopsTheConversionAndDeletesTheDestination()
        {
            var source = RecordAzureKinect(30);
            var destination = TempPath(".rec");
            try
            {
                var task = CreateTask(source, destination);
                // The worker is held at its first frame written until the cancel has been asked for.
                var progressed = new ManualResetEventSlim();
                var release = new ManualResetEventSlim();
                task.StatusUpdated += (sender, e) =>
                {
                    if (task.Progress > 0)
                    {
                        progressed.Set();
                        release.Wait(5000);
                    }
                };

                var completion = task.Start();
                Assert.True(progressed.Wait(10000));
                var cancelling = Task.Run(() => task.Cancel());
                Thread.Sleep(200);
                release.Set();

                Assert.True(cancelling.Wait(10000) && completion.Wait(10000));
                Assert.False(task.GetCompletion().Result);
                Assert.True(task.IsAborted());
                Assert.True(task.Progress < 1);
                Assert.False(File.Exists(destination));
            }
            finally
            {
                File.Delete(source);
                File.Delete(destination);
            }
        }

        /// <summary>
        /// An Azure Kinect file that is no recording fails with the reader's message; any other video goes to FFmpeg,
        /// whose native libraries are not beside the program here, and fails with the converter's message for that.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UnreadableInputFailsWithTheConvertersMessage(bool azureKinect)
        {
            var source = TempPath(azureKinect ? ".mkv" : ".avi");
            var destination = TempPath(".rec");
            File.WriteAllBytes(source, new byte[64]);
            try
            {
                var task = CreateTask(source, destination, azureKinect);
                Assert.True(task.Start().Wait(10000));
                Assert.False(task.GetCompletion().Result);
                Assert.False(task.IsAborted());
                Assert.Equal(azureKinect ? "Unsupported MKV file content. MKV file must be recorded from Azure Kinect sensor and must contain depth track." : EncryptedResourceLoader.GetString(382301651), task.ErrorMessage);
                Assert.False(File.Exists(destination));
            }
            finally
            {
                File.Delete(source);
            }
        }
    }
}
