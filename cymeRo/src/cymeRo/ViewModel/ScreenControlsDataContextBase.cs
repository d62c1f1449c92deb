/*
 * Holds the full-screen and scroll state for one video panel screen and exposes three commands
 * whose availability follows that state. The next and previous commands only raise events for a
 * listener to act on, while exit full screen clears the flag itself. Each state change
 * re-evaluates the can-execute of the commands that depend on it, so bound controls refresh.
 */
using System;
using System.Windows.Input;
using zensaNix;
using zensaNix.VideoPanel;

namespace cymeRo.ViewModel
{
    internal abstract class ScreenControlsDataContextBase : ViewModelBase, IScreenControlsDataContext
    {
        private readonly VideoPanelScreen screen;
        private bool isFullScreen;
        private bool canScrollScreens;

        public VideoPanelScreen Screen { get { return this.screen; } }
        public string Name { get { return this.Screen.Name; } }

        public bool IsFullScreen
        {
            get { return this.isFullScreen; }
            set
            {
                // The event and the invalidations run on every assignment, whatever
                // SetPropertyValue returns.
                this.SetPropertyValue(value, ref this.isFullScreen);
                this.RaiseEvent(this.IsFullScreenChanged);
                // All three commands test IsFullScreen, so each is re-evaluated.
                this.nextScreenCommand.InvalidateCanExecute();
                this.previousScreenCommand.InvalidateCanExecute();
                this.exitFullScreenCommand.InvalidateCanExecute();
            }
        }

        public bool CanScrollScreens
        {
            get { return this.canScrollScreens; }
            set
            {
                // Only next and previous test this flag; nothing is invalidated when
                // SetPropertyValue returns false.
                if (!this.SetPropertyValue(value, ref this.canScrollScreens)) return;
                this.nextScreenCommand.InvalidateCanExecute();
                this.previousScreenCommand.InvalidateCanExecute();
            }
        }

        private readonly DelegateCommand nextScreenCommand;
        private readonly DelegateCommand previousScreenCommand;
        private readonly DelegateCommand exitFullScreenCommand;

        public ICommand NextScreenCommand { get { return this.nextScreenCommand; } }
        public ICommand PreviousScreenCommand { get { return this.previousScreenCommand; } }
        public ICommand ExitFullScreenCommand { get { return this.exitFullScreenCommand; } }

        public event EventHandler IsFullScreenChanged;
        public event EventHandler NextScreenCommandExecuted;
        public event EventHandler PreviousScreenCommandExecuted;


        protected ScreenControlsDataContextBase(VideoPanelScreen screen)
        {
            this.screen = screen;

            // Scrolling needs both flags: CanScrollScreens true with IsFullScreen false leaves
            // next and previous disabled.
            this.nextScreenCommand = new DelegateCommand(
                p => this.RaiseEvent(this.NextScreenCommandExecuted),
                p => this.CanScrollScreens && this.IsFullScreen);

            this.previousScreenCommand = new DelegateCommand(
                p => this.RaiseEvent(this.PreviousScreenCommandExecuted),
                p => this.CanScrollScreens && this.IsFullScreen);

            // Executing this goes through the IsFullScreen setter, so it raises
            // IsFullScreenChanged and disables itself and both scroll commands.
            this.exitFullScreenCommand = new DelegateCommand(
                p => this.IsFullScreen = false,
                p => this.IsFullScreen);
        }
    }
}
