using zensaNix;

namespace cymeRo.CameraCalibration.ViewModel
{
    /// <summary>
    /// View model of the full-screen pattern window (Views.PatternWindow), which shows the calibration pattern to be
    /// filmed; the window has nothing to bind.
    /// </summary>
    internal class PatternViewModel : ViewModelBase
    {
    }
}
