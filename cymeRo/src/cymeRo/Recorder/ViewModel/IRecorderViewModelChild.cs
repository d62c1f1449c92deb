/*
 * Child of the recorder view model that names a modal ribbon tab resource and exposes a
 * VerifyNotModal check.
 */
namespace cymeRo.Recorder.ViewModel;

internal interface IRecorderViewModelChild
{
    string ResourceNameForModalRibbonTab
    {
        get;
    }
    void VerifyNotModal();
}
