using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using cymeRo.Base.VideoSource;
using cymeRo.Communication;
using cymeRo.Communication.Distributed;
using cymeRo.Communication.Distributed.FileTransfer;
using cymeRo.Communication.Distributed.MainOperations;
using cymeRo.Recorder;
using cymeRo.Recorder.Bundles;
using cymeRo.Recorder.ViewModel;
using cytaRia;
using zalleLixDepthSensorCalibration;
using Xunit;

namespace cymeRo.Tests.Network
{
    /// <summary>
    /// The network layers on 127.0.0.1. Mono's WCF builds neither of the program's net.tcp bindings (setting the
    /// binary encoder's compression throws NotImplementedException) nor the UDP hello binding (no UdpBinding), so
    /// the services are called through their contracts in one process, and the hello goes through the data-contract
    /// serializer the UDP binding would use. Mono's WindowsBase dispatcher runs none of the program's main-thread
    /// calls (ViewModelHelper), so the slave's steps that go through the main thread (preparing and stopping a
    /// recording) don't run here; nor does a camera in a video mode (its preview needs WPF).
    /// </summary>
    public class NetworkTests
    {
        static NetworkAdapterInfo Loopback()
        {
            // The program lists only adapters that are up and not loopback; the tests make the loopback one.
            return (NetworkAdapterInfo)Activator.CreateInstance(typeof(NetworkAdapterInfo), BindingFlags.Instance | BindingFlags.NonPublic, null,
                new object[] { "lo", IPAddress.Parse("127.0.0.1"), "Loopback" }, null);
        }

        static readonly VideoMode Mode = new VideoMode(30, new ChannelDescriptor(VideoFormat.Depth, new VideoResolution(640, 480)));

        [Fact]
        public void SlaveHelloCrossesTheWireAsSlaveInfoAndAnotherVersionIsIncompatible()
        {
            var version = new Version(2, 4, 1);
            using (var advertiser = SlaveFactory.CreateSlaveInfo(Loopback(), 31415, version, Mode, true))
            {
                var serializer = new DataContractSerializer(typeof(SlaveInfo));
                var wire = new MemoryStream();
                serializer.WriteObject(wire, advertiser.GetHelloMessage());
                wire.Position = 0;
                var hello = (SlaveInfo)serializer.ReadObject(wire);

                Assert.Equal(advertiser.GetHelloMessage(), hello);
                Assert.Equal(advertiser.GetAdvertisingId(), hello.AdvertisingId);
                Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 31415), hello.ServiceEndPoint);
                Assert.Equal(Environment.MachineName, hello.HostName);
                Assert.True(SlaveCompatibility.Check(version, Mode, true, hello).IsCompatible);
                var otherVersion = SlaveCompatibility.Check(new Version(2, 4, 2), Mode, true, hello);
                Assert.False(otherVersion.HasCompatibleVersion);
                Assert.False(otherVersion.IsCompatible);
                Assert.False(SlaveCompatibility.Check(version, Mode, false, hello).IsCompatible);
            }
        }

        [Fact]
        public void SlavesRecordingResultCrossesTheWireWithItsStatisticsAndError()
        {
            var item = new cymeRo.Base.Statistics.VideoSourceStatistics(expectedFps: 30);
            for (long frame = 0; frame < 40; frame++)
                item.RegisterGoodFrame(frame * 1000 / 30, frame);
            item.RegisterBadFrame();
            var statistics = new cymeRo.Base.Statistics.VideoRecordStatistics
            {
                GlobalStatistics = item,
                ModelNames = new[] { "ASUS Xtion" },
                PrimaryStatistics = new[] { item },
            };
            var serializer = new DataContractSerializer(typeof(SlaveRecordingResult));
            var wire = new MemoryStream();
            serializer.WriteObject(wire, new SlaveRecordingResult(@"C:\take_1.rec", statistics, new ApplicationException("disk full")));
            wire.Position = 0;
            var result = (SlaveRecordingResult)serializer.ReadObject(wire);

            Assert.Equal(@"C:\take_1.rec", result.VideoFullPathName);
            Assert.Equal("disk full", Assert.IsType<ApplicationException>(result.Error).Message);
            Assert.Equal(new[] { "ASUS Xtion" }, result.Statistics.ModelNames);
            Assert.Equal(1, result.Statistics.GlobalStatistics.TotalBadFrames);
            Assert.Equal(item.FramesPerSecond, Assert.Single(result.Statistics.PrimaryStatistics).FramesPerSecond);
            Assert.Null(result.Statistics.SecondaryStatistics);
        }

        [Fact]
        public void ConnectingToAnAddressWithoutASlaveFailsWithTheProgramsMessage()
        {
            var nobody = new SlaveInfo(Guid.NewGuid(), "node-7", new IPEndPoint(IPAddress.Parse("127.0.0.1"), PortFinder.FindFreePort(IPAddress.Parse("127.0.0.1"), 20000, 30000, -1)), new Version(1, 0), Mode, false);
            var manager = new SlaveConnectionManager();
            var changes = 0;
            manager.AddSlavesChangedHandler((s, e) => changes++);

            var error = Assert.Throws<ApplicationException>(() => manager.Connect(new[] { nobody }));

            Assert.Equal(EncryptedResourceLoader.GetString(382287382) + "node-7", error.Message);
            Assert.Empty(manager.ConnectedSlaves);
            Assert.Equal(0, changes);
        }

        sealed class NoLiveMode : ILiveModeManager
        {
            public void EnterLiveMode(Guid parentLiveAdvertisingId, int orderIndexAmongSiblings, IChronometer syncedWithMasterChronometer) { }
            public void ExitLiveMode() { }
            public bool IsInLiveMode => false;
            public event EventHandler IsInLiveModeChanged { add { } remove { } }
        }

        /// <summary>
        /// The slave service on the program's slave node (the recorder's slave mode), with the simulated Xtion in
        /// the recorder's session.
        /// </summary>
        [Fact]
        public void SlaveServesTheOneMasterThatKnowsItsAdvertisingIdAndRefusesCallsOutOfTurn()
        {
            ServiceLocator.Register(new AssemblyResolver(AppDomain.CurrentDomain));
            ServiceLocator.Register<IEncoderProvider>(new DefaultPolicyFactory());
            // The Xtion's camera type is on by default.
            var xtion = VideoSourceProviderBundle.GetInstance().GetProviders().Single(p => p.GetSourceType() == typeof(cymeRo.Xtion.XtionVideoSourceProvider));
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var video = new VideoSourceBundle(xtion.EnumerateSources(), ChannelConfiguration.GetPipelineFactory(), VideoRotation.None);
            var bundle = new SourceBundleInfo(video, new GyroSourceManager(new cymeRo.Base.GyroSource.IGyroSource[0]), new SoundSourceSwitcher(new cymeRo.Base.SoundSource.ISoundSource[0]));
            var recorder = new RecordingSession3();
            var background = new BundleSourceController();
            try
            {
                recorder.SetSourceBundle(bundle);
                recorder.SetDestinationDirectory(folder);
                background.SetBundleInfo(bundle);
                var node = new SlaveModeViewModel(recorder, background, new NoLiveMode());
                ISlaveService service = new SlaveServiceHost(node);

                // StartAdvertising opens the service and the UDP hello, whose bindings Mono can't build: the slave
                // is left as it leaves it, advertising and not connected.
                var advertiser = SlaveFactory.CreateSlaveInfo(Loopback(), 31415, new Version(1, 0), Mode, false);
                typeof(SlaveModeViewModel).GetField("slaveAdvertiser", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(node, advertiser);
                typeof(SlaveModeViewModel).GetProperty("Status").SetValue(node, (SlaveStatus?)SlaveStatus.NotConnected);

                Guid session, other;
                Assert.False(service.Connect("master", Guid.NewGuid(), TimeSpan.FromSeconds(100), out session));
                Assert.True(service.Connect("master", advertiser.GetAdvertisingId(), TimeSpan.FromSeconds(100), out session));
                Assert.Equal(SlaveStatus.Ready, node.Status);
                Assert.Equal("master", node.RemoteHostName);
                Assert.False(service.Connect("second master", advertiser.GetAdvertisingId(), TimeSpan.Zero, out other));

                // The slave's clock starts at the master's and takes the master's correction.
                PingData ping;
                Assert.False(service.Ping(Guid.NewGuid(), 5, null, out ping));
                Assert.True(service.Ping(session, 5, -2000, out ping));
                Assert.Equal(5, ping.SequentialNumber);
                Assert.Equal(SlaveStatus.Ready, ping.SlaveStatus);
                Assert.InRange(ping.TimeStamp.TotalSeconds, 97.9, 99);

                SlaveRecordingResult result;
                Assert.False(service.StartRecording(session, ping.TimeStamp));
                // Stopping a recording that was never started is refused to the master, before anything is posted.
                var refused = Assert.Throws<InvalidOperationException>(() => ((ISlaveNode)node).PrepareBroadcast());
                Assert.Equal("Unexpected Status value: Ready", refused.Message);
                Assert.False(service.ConcludeRecording(session, out result));

                // The master may delete the slave's recordings only, in its recording folder.
                var recording = Path.Combine(folder, "take" + ImageFileTypes.Default.Extension);
                var elsewhere = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ImageFileTypes.Default.Extension);
                var notARecording = Path.Combine(folder, "take.txt");
                foreach (var file in new[] { recording, elsewhere, notARecording })
                    File.WriteAllText(file, "frames");
                Assert.False(service.DeleteVideoFile(session, elsewhere));
                Assert.False(service.DeleteVideoFile(session, notARecording));
                Assert.True(File.Exists(elsewhere));
                File.Delete(elsewhere);
                Assert.True(service.DeleteVideoFile(session, recording));
                Assert.False(File.Exists(recording));

                Assert.True(service.Reset(session));
                Assert.Equal(SlaveStatus.Ready, node.Status);
                Assert.False(service.Disconnect(Guid.NewGuid()));
                Assert.True(service.Disconnect(session));
                Assert.False(service.Ping(session, 6, null, out ping));
            }
            finally
            {
                recorder.Dispose();
                video.Dispose();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void LiveSourceDeletesRecordingsInItsRecordingFolderOnly()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var recording = Path.Combine(folder, "take" + ImageFileTypes.Default.Extension);
            var elsewhere = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ImageFileTypes.Default.Extension);
            File.WriteAllText(recording, "frames");
            File.WriteAllText(elsewhere, "frames");
            try
            {
                ServiceLocator.Register<IEncoderProvider>(new DefaultPolicyFactory());
                var recorder = new RecordingSession3();
                recorder.SetDestinationDirectory(folder);
                ILiveSource source = new LiveModeViewModel(recorder, null, null, null, Chronometers.Zero);
                Assert.Throws<ArgumentOutOfRangeException>(() => source.SendCommand(elsewhere));
                Assert.True(File.Exists(elsewhere));
                source.SendCommand(recording);
                Assert.False(File.Exists(recording));
            }
            finally
            {
                File.Delete(elsewhere);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void FileTransferServiceHandsOutTheFileInPortionsAndOneSessionAtATime()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".rec");
            var content = new byte[TransportSettings.BufferSize * 2 + 1000];
            new Random(7).NextBytes(content);
            File.WriteAllBytes(path, content);
            try
            {
                using (var host = new FileTransferHost(new FileType("Recording", "rec"), Path.GetTempPath()))
                {
                    IFileTransferService service = host;
                    Guid session, other;
                    long size, otherSize;
                    Assert.False(service.Open(Path.ChangeExtension(path, ".txt"), out session, out size));
                    Assert.True(service.Open(path, out session, out size));
                    Assert.Equal(content.Length, size);
                    Assert.True(host.IsOpened);
                    Assert.False(service.Open(path, out other, out otherSize));
                    Assert.True(service.Reopen(session));

                    var received = new MemoryStream();
                    byte[] data;
                    while (received.Length < size)
                    {
                        Assert.True(service.GetDataPortion(session, received.Length, out data));
                        received.Write(data, 0, data.Length);
                    }
                    Assert.False(service.GetDataPortion(session, size, out data));
                    Assert.False(service.GetDataPortion(Guid.NewGuid(), 0, out data));
                    Assert.Equal(content, received.ToArray());

                    // Portions may be asked for again, out of order.
                    Assert.True(service.GetDataPortion(session, 1000, out data));
                    Assert.Equal(TransportSettings.BufferSize, data.Length);
                    Assert.Equal(content[1000], data[0]);

                    Assert.True(service.Close(session));
                    Assert.False(host.IsOpened);
                    Assert.False(service.Reopen(session));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void FileTransferServiceOpensRecordingsInItsFolderOnly()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var recording = Path.Combine(folder, "take.rec");
            var elsewhere = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".rec");
            File.WriteAllText(recording, "frames");
            File.WriteAllText(elsewhere, "frames");
            try
            {
                using (var host = new FileTransferHost(new FileType("Recording", "rec"), folder))
                {
                    IFileTransferService service = host;
                    Guid session;
                    long size;
                    Assert.False(service.Open(elsewhere, out session, out size));
                    Assert.True(service.Open(recording, out session, out size));
                    Assert.True(service.Close(session));
                }
            }
            finally
            {
                File.Delete(elsewhere);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void FileTransferClientTakesAnotherTransferAfterDispose()
        {
            var client = new FileTransferClient(new IPEndPoint(IPAddress.Loopback, 31416));
            // A transfer that has finished: its receive thread has ended (Mono builds no net.tcp channel to run one).
            var finished = new Thread(() => { });
            finished.Start();
            finished.Join();
            typeof(FileTransferClient).GetField("mCurrentReceiveThread", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(client, finished);
            client.Dispose();

            // Refused by the (missing) channel, not as a transfer still running.
            Assert.False(client.StartTransfer("take.rec", new MemoryStream()));
            client.Dispose();
        }

        [Fact]
        public void LiveStreamingConnectionTakesTheFirstClientOnAFreePort()
        {
            using (var server = new TcpConnection())
            using (var connected = new ManualResetEventSlim())
            {
                server.AddConnectedHandler((s, e) => connected.Set());
                Assert.True(server.StartListening(Loopback(), 31416, 3));
                var endPoint = server.GetLocalEndPoint();
                Assert.Equal(IPAddress.Parse("127.0.0.1"), endPoint.Address);
                Assert.False(server.IsOpened);

                using (var client = new TcpClient())
                {
                    client.Connect(endPoint);
                    Assert.True(connected.Wait(TimeSpan.FromSeconds(10)));
                    Assert.True(server.IsConnected);

                    var frame = new byte[] { 1, 2, 3, 4, 5 };
                    server.GetStream().Write(frame, 0, frame.Length);
                    var read = new byte[5];
                    var count = 0;
                    while (count < read.Length)
                        count += client.GetStream().Read(read, count, read.Length - count);
                    Assert.Equal(frame, read);
                }

                server.Dispose();
                Assert.Null(server.GetStream());
                Assert.Equal(TimeSpan.Zero, server.GetElapsed());
            }
        }

        /// <summary>
        /// A stream whose writes end a moment after they are called, as a network stream's do.
        /// </summary>
        sealed class SlowStream : MemoryStream
        {
            public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                await Task.Delay(50).ConfigureAwait(false);
                Write(buffer, offset, count);
            }
        }

        [Fact]
        public void BroadcastWriterClosedRightAfterTheLastFrameStillSendsAllOfIt()
        {
            byte[] Broadcast(MemoryStream stream)
            {
                var settings = new ChannelSettings();
                settings.SetSensorCount(1);
                var frame = new FrameBuffer3(1, 1, 1);
                frame.SetValid(true);
                using (var writer = new AsyncFrameWriter(stream, settings))
                    writer.AppendFrame(frame);
                return stream.ToArray();
            }

            Assert.Equal(Broadcast(new MemoryStream()), Broadcast(new SlowStream()));
        }
    }
}
