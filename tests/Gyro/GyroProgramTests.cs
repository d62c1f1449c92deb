using System.Threading;
using cymeRo.JoyCon;
using cymeRo.Recorder.ViewModel;
using Xunit;

namespace cymeRo.Tests.Gyro
{
    /// <summary>
    /// The pairing wizard of the program with a provider as the bundle gives it (the bundle
    /// itself holds a WPF exit handler, which Mono can't load).
    /// </summary>
    public class GyroProgramTests
    {
        [Fact]
        public void PairingWizardShowsTheProcedureAndStopsItAndClosesOnCancel()
        {
            var wizard = new PairingWizardViewModel(JoyConGyroSourceProvider.Instance, () => false);
            var prompts = 0;
            var prompted = new ManualResetEvent(false);
            wizard.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(wizard.Prompt) && wizard.Prompt != null)
                {
                    Interlocked.Increment(ref prompts);
                    prompted.Set();
                }
            };
            var completed = false;
            var closes = 0;
            wizard.Completed += (s, e) => completed = true;
            wizard.Cancel += (s, e) => closes++;

            wizard.Run();
            // Without a radio the procedure keeps asking to turn one on.
            Assert.True(prompted.WaitOne(5000));
            Assert.False(string.IsNullOrEmpty(wizard.Stage));

            wizard.CancelCommand.Execute(null);
            Thread.Sleep(300);
            var promptsAfterCancel = prompts;
            Thread.Sleep(600);
            Assert.Equal(promptsAfterCancel, prompts);
            Assert.False(completed);
            // The window closes on Cancel, and runs the command again as it closes.
            Assert.Equal(1, closes);
            wizard.CancelCommand.Execute(null);
            Assert.Equal(1, closes);
        }
    }
}
