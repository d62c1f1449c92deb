using System.Windows.Input;
using zensaNix;

namespace Views
{
    /// <summary>
    /// The half of the selector that starts a drag (lost from the first commit, written from the other half's use of
    /// its state).
    /// </summary>
    internal sealed partial class ScreenSelector
    {
        /// <summary>
        /// The pointer moved far enough with the button held on the source screen: the panel takes the mouse, the
        /// source screen gets its mark and the preview window opens under the pointer.
        /// </summary>
        private void StartSelection(MouseEventArgs e)
        {
            // Taking the mouse and showing the preview raise mouse moves of their own; they are ignored until the
            // drag is set up.
            isSuspended = true;
            try
            {
                videoPanel.CaptureMouse();
                CreateDragWindow();
                sourceAdorner = AddAdorner(sourceScreen, GetSecondaryAdornerFactory());
                MoveDragWindow(DpiHelper.PointFromDevice(videoPanel.PointToScreen(e.GetPosition(videoPanel))));
                dragWindow.Show();
            }
            finally
            {
                isSuspended = false;
            }
        }
    }
}
