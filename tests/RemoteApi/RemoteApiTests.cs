using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using cymeRo.HomePage.ViewModel;
using cymeRo.Recorder;
using cymeRo.Recorder.ViewModel;
using cymeRo.Tests.Player;
using cymeRo.ViewModel;
using cytaRia;
using Newtonsoft.Json.Linq;
using zensaNix;
using Xunit;

namespace cymeRo.Tests.RemoteApi
{
    /// <summary>
    /// The remote-control API below the pipe. Mono on Linux has no message-mode named pipes (creating the program's
    /// PipeServer throws PlatformNotSupportedException) and its WindowsBase implements no Dispatcher.Invoke, so a
    /// request is read as PipeServer reads a pipe message, by its own ReadPayload, and handed to the program's
    /// dispatch (ViewModelHost); the answers come from the handlers' checks, which run before the dispatcher, or
    /// from the work a handler hands the dispatcher, run on the view models' thread.
    /// </summary>
    public class RemoteApiTests
    {
        static T Uninitialized<T>(params (string field, object value)[] fields)
        {
            var result = (T)FormatterServices.GetUninitializedObject(typeof(T));
            foreach (var (field, value) in fields)
                typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(result, value);
            return result;
        }

        static JObject Answer(string request, bool activeExclusive = false, string conflictMessage = null)
        {
            // The dispatch is built without its application host (a WPF application, which Mono can't load): with
            // its view-model getter, its lock and the dispatcher, which these answers don't reach.
            var dispatch = Uninitialized<ViewModelHost>(("getViewModel", new Func<MainWindowViewModel>(() => null)), ("syncRoot", new object()), ("dispatcher", Dispatcher.CurrentDispatcher));
            var server = Uninitialized<PipeServer>(("_handler", dispatch), ("_activeExclusive", activeExclusive), ("_conflictMessage", conflictMessage));
            var answer = (string)typeof(PipeServer).GetMethod("ReadPayload", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(server, new object[] { request });
            return JObject.Parse(answer);
        }

        static void AssertFailed(JObject answer, string error)
        {
            Assert.False((bool)answer["success"]);
            Assert.StartsWith(error, (string)answer["error"]);
        }

        [Theory]
        [InlineData("{\"action\": ", "PipeExceptionOnDeserializeResponse\n• ")]
        [InlineData("{\"arguments\": {}}", "PipeExceptionNoActionFieldFound")]
        [InlineData("{\"action\": \"noSuchCommand\"}", "PipeExceptionErrorInAction")]
        public void MalformedOrUnknownRequestGetsTheErrorAnswer(string request, string error)
        {
            AssertFailed(Answer(request), error);
        }

        [Fact]
        public void ExclusiveServerRefusesWithTheConflictMessage()
        {
            AssertFailed(Answer("{\"action\": \"listDevices\"}", true, "busy"), "busy" + EncryptedResourceLoader.GetString(382317328));
        }

        /// <summary>
        /// Arguments that are missing where required, or that name no recorder screen, are refused with the
        /// argument errors, before anything is done.
        /// </summary>
        [Fact]
        public void RequestWithoutItsArgumentsOrWithAnUnknownScreenIsRefused()
        {
            AssertFailed(Answer("{\"action\": \"" + EncryptedResourceLoader.GetString(382306291) + "\"}"), LocalizedStrings.GetResourceText3());
            AssertFailed(Answer("{\"action\": \"" + EncryptedResourceLoader.GetString(382306252) + "\", \"arguments\": {\"screen\": \"nowhere\"}}"), LocalizedStrings.GetResourceText2());
        }

        /// <summary>
        /// The export command checks the recording and its arguments before it goes to the player: a recording
        /// without a colour track, and a camera the recording doesn't have, are refused with the handler's message.
        /// </summary>
        [Fact]
        public void ExportRequestIsRefusedForWhatTheRecordingLacks()
        {
            string folder = Path.Combine(Path.GetTempPath(), "remote-export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string request = "{{\"action\": \"{0}\", \"arguments\": {{\"inputFilePath\": \"{1}\", \"outputFilePath\": \"out.avi\", \"layout\": {{\"cameraOrder\": [1]}}}}}}";
                string depthOnly = TestRecording.Write(Path.Combine(folder, "depth.rec"), 2, false, 0).Replace("\\", "\\\\");
                AssertFailed(Answer(string.Format(request, EncryptedResourceLoader.GetString(382306291), depthOnly)), EncryptedResourceLoader.GetString(382305139));

                string oneCamera = TestRecording.Write(Path.Combine(folder, "colour.rec"), 2, false, 1).Replace("\\", "\\\\");
                AssertFailed(Answer(string.Format(request, EncryptedResourceLoader.GetString(382306291), oneCamera)), LocalizedStrings.GetResourceText4());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        sealed class DispatcherContext : SynchronizationContext
        {
            readonly DispatcherThread thread;
            public DispatcherContext(DispatcherThread thread) { this.thread = thread; }
            public override void Post(SendOrPostCallback d, object state) => thread.BeginInvoke(() => d(state));
        }

        /// <summary>
        /// The device list is answered from the active home page's device list, refreshed first: the two simulated
        /// cameras (the Xtion 2 camera type switched on), depth cameras by their modes, none selected, with no index.
        /// The home page and main window are built with what the handler reads (the home page's USB listener is a
        /// WPF window hook, which Mono can't load).
        /// </summary>
        [Fact]
        public void DeviceListIsAnsweredFromTheHomePagesDevices()
        {
            ServiceLocator.Register(new EventBus());
            ServiceLocator.Register(new AssemblyResolver(AppDomain.CurrentDomain));
            var xtion2 = VideoSourceProviderBundle.GetInstance().GetProviders().Single(p => p.GetSourceType() == typeof(cymeRo.Xtion2.Xtion2VideoSourceProvider));
            xtion2.Refresh(out _);
            JArray devices;
            using (var thread = new DispatcherThread())
            {
                DeviceListViewModel list = null;
                Task<ApiResponse> answer = null;
                thread.Invoke(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new DispatcherContext(thread));
                    list = new DeviceListViewModel();
                    var home = Uninitialized<HomePageViewModel>(("devicesViewModel", list));
                    typeof(ModuleViewModelBase).GetField("isActive", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(home, true);
                    var handler = new DeviceListHandler(null, Uninitialized<MainWindowViewModel>(("homePage", home)));
                    answer = (Task<ApiResponse>)typeof(DeviceListHandler).GetMethod("ListDevicesAsync", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(handler, null);
                });
                Assert.True(answer.Wait(TimeSpan.FromMinutes(1)));
                devices = (JArray)JObject.FromObject(answer.Result)["result"];
                thread.Invoke(() => list.Dispose());
            }
            xtion2.ReleaseEnumerator();

            Assert.Equal(new[] { "ASUS Xtion 2", "ASUS Xtion" }, devices.Select(d => (string)d["model"]));
            foreach (var device in devices)
            {
                Assert.Equal(EncryptedResourceLoader.GetString(382304602), (string)device["kind"]);
                Assert.False((bool)device["selected"]);
                Assert.False((bool)device["failed"]);
                Assert.False(string.IsNullOrEmpty((string)device["id"]));
                Assert.Equal(JTokenType.Null, device["index"].Type);
            }
        }
    }
}
