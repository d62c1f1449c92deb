/*
 * Colorizes depth data by running a compute effect that looks each depth value up in a color ramp.
 * The color table is uploaded once as an immutable one-dimensional texture together with its lower
 * and upper bounds. Each ProduceTexture call then rebinds the input buffer and dispatches width /
 * 2 by height, overwriting and returning the same output texture.
 */
using zalmeRa;
using cymeRo.Base.VideoSource;
using SharpDX;
using SharpDX.Toolkit.Graphics;
using System;
using System.Linq;
using Buffer = SharpDX.Toolkit.Graphics.Buffer;
using ResourceUsage = SharpDX.Direct3D11.ResourceUsage;

namespace cymeRo.Rendering.SharpDX
{
    /// <summary>
    /// Converts a buffer containing 16-bit depth data into a standard Texture2D for output.
    /// </summary>
    internal class DepthTextureProducer : DisposableComponent, ITextureProducer
    {
        private readonly int width;
        private readonly int height;

        private readonly Effect effect;
        private readonly Texture2D colorTexture;

        public DepthTextureProducer(SharpDXContext context, VideoResolution resolution, DepthColorTable colorTable)
        {
            // ProduceTexture dispatches width / 2 columns, so an odd width is rejected to keep
            // that division exact; for example, 640 gives 320.
            if (resolution.Width % 2 > 0)
            {
                throw new ArgumentOutOfRangeException(nameof(resolution) + "." + nameof(VideoResolution.Width),
                    "Image width should be a multiple of 2.");
            }

            width = resolution.Width;
            height = resolution.Height;

            effect = SharpDXFactory.CreateEffect(disposeCollector, context, "DepthToColor");
            effect.Parameters["ImageWidth"].SetValue(width);
            effect.Parameters["ImageHeight"].SetValue(height);

            colorTexture = SharpDXFactory.CreateOutputTexture(disposeCollector, context.Device, width, height);
            effect.Parameters["ColorImage"].SetResource(colorTexture);

            InitDepthToColorParameters(colorTable);
        }

        private void InitDepthToColorParameters(DepthColorTable colorTable)
        {
            // The bounds are passed packed into a Size2, lower bound first.
            effect.Parameters["DepthToColorBounds"].SetValue(new Size2(colorTable.LowerBound, colorTable.UpperBound));

            // Colors are packed as BGRA integers to match the B8G8R8X8 texture format, and the
            // texture length equals the number of table entries.
            int[] colorArray = colorTable.Colors.Select(c => c.ToBgra()).ToArray();
            Texture1D depthToColorTexture = SharpDXFactory.AllocTexture1D(disposeCollector, effect.GraphicsDevice,
                colorArray.Length, PixelFormat.B8G8R8X8.UNorm, colorArray, TextureFlags.ShaderResource, ResourceUsage.Immutable);
            effect.Parameters["DepthToColorTexture"].SetResource(depthToColorTexture);
        }


        /// <inheritdoc />
        public Texture2DBase ProduceTexture(Buffer input)
        {
            effect.Parameters["DepthImage"].SetResource(input);
            effect.ApplyAndDispatchAuto(width / 2, height);
            return colorTexture;
        }
    }
}
