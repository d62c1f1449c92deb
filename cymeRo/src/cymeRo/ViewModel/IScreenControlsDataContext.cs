/*
 * Base contract for controls over one video panel screen. It holds an optional screen, full-screen
 * and scrolling flags, and commands to move to the next or previous screen or leave full screen.
 */
using System;
using System.Windows.Input;
using zensaNix.VideoPanel;


namespace cymeRo.ViewModel;

internal interface IScreenControlsDataContext
{
    VideoPanelScreen? Screen
    {
        get;
    }
    bool IsFullScreen
    {
        get;
        set;
    }
    bool CanScrollScreens
    {
        get;
        set;
    }
    ICommand NextScreenCommand
    {
        get;
    }
    /// <summary>
    /// The next and previous screen commands each have an event named for their execution.
    /// </summary>
    event EventHandler NextScreenCommandExecuted;
    ICommand PreviousScreenCommand
    {
        get;
    }
    event EventHandler PreviousScreenCommandExecuted;
    ICommand ExitFullScreenCommand
    {
        get;
    }
}
