using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Threading;
using cymeRo.Tests.Player;
using cymeRo.ViewModel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace cymeRo.Tests.RemoteApi
{
    /// <summary>
    /// The remote-control API below the pipe. Mono on Linux has no message-mode named pipes (creating the program's
    /// PipeServer throws PlatformNotSupportedException) and its WindowsBase implements no Dispatcher.Invoke, so a
    /// request is read as PipeServer reads a pipe message, by its own ReadPayload, and handed to the program's
    /// dispatch (ViewModelHost); the answers come from the handlers' checks, which run before the dispatcher.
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
    }
}
