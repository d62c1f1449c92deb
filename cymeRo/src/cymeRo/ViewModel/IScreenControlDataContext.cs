/*
 * Describes the screen controls a view binds to: mirroring, a layout choice gated by
 * CanChangeLayout, full-screen state and its exit command, and next and previous screen commands,
 * each paired with an event announcing its execution.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace cymeRo.ViewModel
{
    internal interface IScreenControlDataContext
    {
        bool Mirror { get; set; }

        bool CanChangeLayout { get; }
        IEnumerable<VideoScreenLayout> AvailableLayouts { get; }
        VideoScreenLayout Layout { get; set; }

        bool IsFullScreen { get; set; }

        bool CanScrollScreens { get; set; }
        ICommand NextScreenCommand { get; }
        event System.EventHandler NextScreenCommandExecuted;

        ICommand PreviousScreenCommand { get; }
        event System.EventHandler PreviousScreenCommandExecuted;

        ICommand ExitFullScreenCommand { get; }
    }
}
