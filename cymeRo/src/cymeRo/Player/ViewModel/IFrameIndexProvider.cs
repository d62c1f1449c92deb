using cymeRo.Base.VideoSource;

namespace cymeRo.Player.ViewModel
{
    /// <summary>
    /// Interface for objects that know an index of a selected frame.
    /// </summary>
    internal interface IFrameIndexProvider
    {
        /// <summary>
        /// Index of selected frame, -1 is no frame selected.
        /// </summary>
        int FrameIndex { get; }
    }
}
