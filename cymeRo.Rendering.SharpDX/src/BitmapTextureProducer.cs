/*
 * Converts a packed 24-bit RGB or BGR frame held in a GPU buffer into a color texture by running a
 * compute effect. The constructor fixes the image size, selects the technique from the video
 * format and binds the output texture once. Each ProduceTexture call then only rebinds the input
 * buffer and dispatches, so every call overwrites and returns the same texture.
 */
using zalmeRa;
using cymeRo.Base.VideoSource;
using SharpDX.Toolkit.Graphics;
using System;
using Buffer = SharpDX.Toolkit.Graphics.Buffer;

namespace cymeRo.Rendering.SharpDX
{
    internal class BitmapTextureProducer : DisposableComponent, ITextureProducer
    {
        private readonly Effect effect;
        private readonly Texture2D colorTexture;
        private readonly int width;
        private readonly int height;

        public BitmapTextureProducer(SharpDXContext context, ChannelDescriptor descriptor)
        {
            // ProduceTexture dispatches width / 4 columns, so requiring a multiple of 4 keeps that
            // integer division exact; for example, a width of 640 gives 160.
            if (descriptor.Resolution.Width % 4 > 0)
            {
                throw new ArgumentOutOfRangeException(nameof(descriptor) + "." + nameof(ChannelDescriptor.Resolution) + "." + nameof(VideoResolution.Width),
                    "Image width should be a multiple of 4.");
            }

            width = descriptor.Resolution.Width;
            height = descriptor.Resolution.Height;

            effect = SharpDXFactory.CreateEffect(disposeCollector, context, "24BitsToColor");
            effect.CurrentTechnique = effect.Techniques[GetEffectTechniqueName(descriptor.Format)];
            
            effect.Parameters["ImageWidth"].SetValue(width);
            effect.Parameters["ImageHeight"].SetValue(height);
            
            colorTexture = SharpDXFactory.CreateOutputTexture(disposeCollector, context.Device, width, height);
            effect.Parameters["ColorImage"].SetResource(colorTexture);
        }


        private static string GetEffectTechniqueName(VideoFormat inputFormat)
        {
            switch (inputFormat)
            {
                case VideoFormat.BitmapBgr24:
                    return "BGR";
                case VideoFormat.BitmapRgb24:
                    return "RGB";
                // Only the two 24-bit bitmap formats map to a technique, so a JPEG channel reaches
                // this class only with its descriptor rewritten to BitmapBgr24.
                default:
                    throw new ArgumentOutOfRangeException(nameof(inputFormat));
            }
        }

        /// <inheritdoc />
        public Texture2DBase ProduceTexture(Buffer input)
        {
            effect.Parameters["Buffer24Bits"].SetResource(input);
            effect.ApplyAndDispatchAuto(width / 4, height);
            return colorTexture;
        }
    }
}
