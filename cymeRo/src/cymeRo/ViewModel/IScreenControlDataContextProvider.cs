/*
 * Exposes a screen-control data context through a single read-only property.
 */
namespace cymeRo.ViewModel
{
    internal interface IScreenControlDataContextProvider
    {
        IScreenControlDataContext ScreenControlDataContext { get; }
    }
}
