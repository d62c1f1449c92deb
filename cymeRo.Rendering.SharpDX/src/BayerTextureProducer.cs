/*
 * Demosaics a Bayer frame held in a GPU buffer into a colour texture using a compute effect. The
 * effect is picked by mosaic layout, and the output texture is made once at construction. Every
 * ProduceTexture call rebinds the input, dispatches the effect and returns that same texture.
 */
using zalmeRa;
using System;
using cymeRo.Base.VideoSource;
using SharpDX.Toolkit.Graphics;
using Buffer = SharpDX.Toolkit.Graphics.Buffer;

namespace cymeRo.Rendering.SharpDX
{
    internal class BayerTextureProducer : DisposableComponent, ITextureProducer
    {
        private readonly int width;
        private readonly int height;
        private readonly Effect shader;
        private readonly Texture2D colorTexture;

        public BayerTextureProducer(SharpDXContext context, ChannelDescriptor descriptor)
        {
            width = descriptor.Resolution.Width;
            height = descriptor.Resolution.Height;

            var shaderName = GetShaderName(descriptor.Format);

            shader = SharpDXFactory.CreateEffect(disposeCollector, context, shaderName);
            // The only technique used is the one named "MHC".
            shader.CurrentTechnique = shader.Techniques["MHC"];

            shader.Parameters["ImageWidth"].SetValue(width);
            shader.Parameters["ImageHeight"].SetValue(height);

            // The output texture has the full frame size and is bound once, because it never
            // changes for this producer.
            colorTexture = SharpDXFactory.CreateOutputTexture(disposeCollector, context.Device, width, height);

            shader.Parameters["ColorImage"].SetResource(colorTexture);
        }

        /// <summary>
        /// Only BayerRggb and BayerGrbg have an effect; any other format throws.
        /// </summary>
        private static string GetShaderName(VideoFormat format)
        {
            switch (format) {
                case VideoFormat.BayerRggb:
                    return "BayerRggbToColor";
                case VideoFormat.BayerGrbg:
                    return "BayerGrbgToColor";
                default:
                    throw new ArgumentOutOfRangeException(nameof(format), $"Invalid video format {format}.");
            }
        }

        public Texture2DBase ProduceTexture(Buffer input)
        {
            shader.Parameters["BayerImage"].SetResource(input);
            // The work grid is half the image on each axis, so 640×480 dispatches 320×240.
            shader.ApplyAndDispatchAuto(width / 2, height / 2);

            // The same texture comes back on every call and is overwritten by the next one.
            return colorTexture;
        }
    }
}
