/*
 * Screen-controls context for video that adds a screenshot command, a mirror flag and a layout
 * chosen from the available layouts.
 */
using System.Collections.Generic;
using System.Windows.Input;
using zensaNix.VideoPanel;


namespace cymeRo.ViewModel;

internal interface IVideoScreenControlsDataContext : IScreenControlsDataContext
{
    ICommand MakeScreenshotCommand
    {
        get;
    }
    bool Mirror
    {
        get;
        set;
    }
    /// <summary>
    /// Read-only, so the implementer alone decides whether Layout may change.
    /// </summary>
    bool CanChangeLayout
    {
        get;
    }
    IEnumerable<VideoScreenLayout> AvailableLayouts
    {
        get;
    }
    VideoScreenLayout Layout
    {
        get;
        set;
    }
}
