// Stand-in for the zensaNix toolkit's PowerManagement (the maker's library, in no part): only the members the files call.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace zensaNix.PowerManagement
{
    /// <summary>
    /// What the application denies the computer's power management.
    /// </summary>
    public enum Denies
    {
        None,
    }

    /// <summary>
    /// While the window is open, asks getDenies every half minute and keeps the computer and its
    /// display awake whenever it denies anything.
    /// </summary>
    public sealed class PowerManagement : IDisposable
    {
        const uint EsSystemRequired = 0x00000001;
        const uint EsDisplayRequired = 0x00000002;

        readonly Func<Denies> getDenies;
        readonly DispatcherTimer timer;

        public PowerManagement(Window window, Func<Denies> getDenies)
        {
            this.getDenies = getDenies;
            // Half a minute is well inside the shortest idle timeout Windows offers.
            timer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background, OnTimer, window.Dispatcher);
        }

        void OnTimer(object sender, EventArgs e)
        {
            // Without ES_CONTINUOUS the call only resets the idle timers once.
            if (getDenies() != Denies.None)
                SetThreadExecutionState(EsSystemRequired | EsDisplayRequired);
        }

        public void Dispose()
        {
            timer.Stop();
        }

        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint flags);
    }
}
