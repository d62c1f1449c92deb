using System;
using System.IO;
using System.Linq;
using System.Threading;
using cymeRo.Properties;
using cymeRo.ViewModel;
using cytaRia;
using zensaNix;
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
    
        /// <summary>
        /// The window manager of the tests: shows the update window at once, which then tells the handler that it
        /// is ready.
        /// </summary>
        sealed class UpdateWindow : IToggleHandler
        {
            public int HideCount;
            public void SetSelected(object item, bool isSelected)
            {
                var handler = (AutoUpdateHandler)item;
                EventHandler hide = null;
                hide = (sender, e) => { HideCount++; handler.HideUI -= hide; };
                handler.HideUI += hide;
                handler.OnUIReady();
            }
            public void SetExpanded(object item, bool isExpanded) { }
            public void Collapse() { }
        }

        /// <summary>
        /// The installer at the update location is downloaded while the update window shows, then it is offered
        /// only when its version is newer than the program's (this program's own file is not, the test
        /// framework's 2.x is); a later check that finds no newer version no longer offers an earlier one.
        /// </summary>
        [Theory]
        [InlineData(new[] { "cymeRo.exe" }, new[] { "No update is available." }, false)]
        [InlineData(new[] { "xunit.core.dll" }, new[] { "Version 2.9.3.0 is ready to be installed." }, true)]
        [InlineData(new[] { "xunit.core.dll", "cymeRo.exe" }, new[] { "Version 2.9.3.0 is ready to be installed.", "No update is available." }, false)]
        public void TheUpdateAtTheLocationIsOfferedOnlyWhenItIsNewer(string[] installers, string[] messages, bool offered)
        {
            var dialogs = new Dialogs();
            ServiceLocator.Register<IDialogService>(dialogs);
            ServiceLocator.Register<IAppInfo>(new BuildInfo());
            var window = new UpdateWindow();
            ServiceLocator.Register<IToggleHandler>(window);
            try
            {
                using (var thread = new DispatcherThread())
                {
                    AutoUpdateHandler handler = null;
                    thread.Invoke(() =>
                    {
                        SynchronizationContext.SetSynchronizationContext(new DispatcherContext(thread));
                        handler = new AutoUpdateHandler();
                    });
                    for (int i = 0; i < installers.Length; i++)
                    {
                        Settings.GetInstance().UpdateLocation = Path.Combine(Path.GetDirectoryName(typeof(DialogTests).Assembly.Location), installers[i]);
                        thread.Invoke(() => handler.CheckForUpdateCommand.Execute(null));
                        Assert.True(SpinWait.SpinUntil(() => dialogs.Messages.Count > i, 10000));
                    }
                    Assert.Equal(messages, dialogs.Messages);
                    Assert.Equal(installers.Length, window.HideCount);
                    bool canInstall = false;
                    thread.Invoke(() => canInstall = handler.ConfirmUpdateInstallationCommand.CanExecute(null) && !handler.IsInProgress);
                    Assert.Equal(offered, canInstall);
                }
            }
            finally
            {
                Settings.GetInstance().UpdateLocation = "";
            }
        }
    }
}
