// Stand-in for the zensaNix toolkit's ImageUtils (the maker's library, in no part): only the members the files call.
using System.IO;
using System.Windows.Media.Imaging;

namespace zensaNix
{
    public static class ImageUtils
    {
        /// <summary>
        /// The image's first frame in its own pixel format (a 16-bit depth picture stays 16-bit), read whole so the
        /// file is closed on return; frozen when asked, so other threads may use it.
        /// </summary>
        public static BitmapSource ReadBitmapFromFile(string fileName, bool freeze)
        {
            using (var stream = File.OpenRead(fileName))
            {
                BitmapSource bitmap = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                if (freeze)
                {
                    bitmap.Freeze();
                }
                return bitmap;
            }
        }

        /// <summary>
        /// Encoded by the file's extension: JPEG or BMP, else PNG.
        /// </summary>
        public static void WriteBitmapToFile(BitmapSource bitmap, string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            BitmapEncoder encoder = extension == ".jpg" || extension == ".jpeg" ? new JpegBitmapEncoder()
                                  : extension == ".bmp" ? (BitmapEncoder)new BmpBitmapEncoder()
                                  : new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(fileName))
            {
                encoder.Save(stream);
            }
        }
    }
}
