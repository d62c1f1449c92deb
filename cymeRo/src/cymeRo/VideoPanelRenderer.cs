/*
 * Adapts produced images for a video panel channel: the constructor records the channel's width,
 * height and converted pixel format once, and Render throws InvalidOperationException for any
 * image whose info differs, otherwise passing it to the channel wrapped in a private adapter that
 * forwards LockBits and UnlockBits to the image.
 */
using System;
using ellaZa;
using ellaZa.Player;
using ellaZa.WpfTools;
using zensaNix.VideoPanel;

namespace cymeRo
{
    public class VideoPanelRenderer : IImageRenderer
    {
        private readonly BitmapInfo bitmapInfo;
        private readonly VideoPanelChannel channel;

        public VideoPanelRenderer(VideoPanelChannel channel)
        {
            this.channel = channel;

            // Built only once from the channel, so if the channel's size or format later changes,
            // every Render call would throw.
            bitmapInfo = new BitmapInfo
            {
                Width = channel.ImageWidth,
                Height = channel.ImageHeight,
                Format = BitmapFormatConverter.ToBitmapFormat(channel.PixelFormat),
            };
        }

        public void Render(IProducedImage image)
        {
            if (image.Info != bitmapInfo)
            {
                throw new InvalidOperationException("Input image format do not match renderer.");
            }

            channel.SetImage(new ThreadSafeImage(image));
        }

        private class ThreadSafeImage : VideoPanelChannel.IThreadSafeImage
        {
            private readonly IProducedImage image;

            public ThreadSafeImage(IProducedImage image)
            {
                this.image = image;
            }

            public byte[] LockBits()
            {
                return image.LockBits();
            }

            public void UnlockBits()
            {
                image.UnlockBits();
            }
        }
    }
}
