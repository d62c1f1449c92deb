using System.Linq;
using System.Threading;
using cymeRo.ViewModel;
using cytaRia;
using Xunit;

namespace cymeRo.Tests.Home
{
    public class DialogTests
    {
        [Fact]
        public void TheLogWindowReceivesTheLinesOfEveryTraceWriterWhileItIsOpen()
        {
            var writer = new TraceWriter("cymeRo.Tests.Home.Camera");
            var viewModel = new TraceWindowViewModel();

            // The line is added on the thread (context) that opened the window; other parts of the
            // program may trace meanwhile.
            writer.Warning("camera {0} lost", 3);
            Assert.True(SpinWait.SpinUntil(() => viewModel.TraceMessages.Any(m => m.Contains("cymeRo.Tests.Home.Camera")), 5000));
            string line = viewModel.TraceMessages.Single(m => m.Contains("cymeRo.Tests.Home.Camera"));
            Assert.Contains("Warning", line);
            Assert.EndsWith("camera 3 lost", line);

            viewModel.Dispose();
            writer.Warning("camera {0} lost", 4);
            Thread.Sleep(100);
            Assert.DoesNotContain(viewModel.TraceMessages, m => m.EndsWith("camera 4 lost"));
        }

        [Fact]
        public void WithNoUpdateLocationTheCheckReportsThatNoUpdateIsAvailable()
        {
            var dialogs = new Dialogs();
            ServiceLocator.Register<IDialogService>(dialogs);
            var handler = new AutoUpdateHandler();

            handler.CheckForUpdateCommand.Execute(null);

            Assert.Equal(new[] { "No update is available." }, dialogs.Messages);
            Assert.False(handler.IsInProgress);
            Assert.False(handler.ConfirmUpdateInstallationCommand.CanExecute(null));
        }
    }
}
