/*
 * Screen-controls context for gyro data that adds the offered view kinds and a settable selected
 * view kind.
 */
using System.Collections.Generic;
using cymeRo.Core.Rendering;
using zensaNix.VideoPanel;


namespace cymeRo.ViewModel;

internal interface IGyroScreenControlsDataContext : IScreenControlsDataContext
{
    IEnumerable<GyroViewKind> AvailableViews
    {
        get;
    }
    GyroViewKind View
    {
        get;
        set;
    }
}
