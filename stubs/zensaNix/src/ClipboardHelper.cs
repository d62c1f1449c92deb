// Stand-in for the zensaNix toolkit's ClipboardHelper (the maker's library, in no part): only the members the files call.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace zensaNix
{
    public static class ClipboardHelper
    {
        /// <summary>
        /// False when the clipboard could not be opened (another program holds it).
        /// </summary>
        public static bool TrySetImage(BitmapSource image)
        {
            try
            {
                Clipboard.SetImage(image);
                return true;
            }
            catch (ExternalException)
            {
                return false;
            }
        }
    }
}
