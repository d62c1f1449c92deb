/*
 * Exposes an optional screen-controls context that may be null.
 */
namespace cymeRo.ViewModel;

internal interface IScreenControlsDataContextProvider
{
    IScreenControlsDataContext? ScreenControlsDataContext
    {
        get;
    }
}
