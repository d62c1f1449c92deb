// Written from the callers in cymeRo and cymeRo.Rendering.SharpDX: no file of the first commit declares it.
using System.Windows;
using System.Windows.Media.Imaging;

namespace zensaNix.VideoPanel
{
    /// <summary>
    /// One picture source of a video panel screen.
    /// </summary>
    public interface IVideoPanelChannel
    {
        string Name { get; set; }

        /// <summary>
        /// Set by the screen that shows the channel; a channel may ignore it.
        /// </summary>
        int RotationDegrees { get; set; }

        /// <summary>
        /// Width to height of the picture as shown, that is after rotation.
        /// </summary>
        double PreferredAspectRatio { get; }

        bool CanMakeScreenshots { get; }

        UIElement CreateImageElement();

        BitmapSource MakeScreenshot();
    }
}
