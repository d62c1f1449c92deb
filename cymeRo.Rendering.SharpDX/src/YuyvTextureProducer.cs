/*
 * Converts a packed YUYV frame buffer into a color texture with the YuyvToColor effect. The output
 * texture is created and bound once in the constructor, so each ProduceTexture call binds only the
 * new input and returns that same texture, which the next call overwrites.
 */
using System;
using zalmeRa;
using cymeRo.Base.VideoSource;
using SharpDX.Toolkit.Graphics;
using Buffer = SharpDX.Toolkit.Graphics.Buffer;

namespace cymeRo.Rendering.SharpDX
{
    internal class YuyvTextureProducer : DisposableComponent, ITextureProducer
    {
        private readonly Effect effect;
        private readonly Texture2D colorTexture;
        private readonly int width, height;

        public YuyvTextureProducer(SharpDXContext context, VideoResolution resolution)
        {
            if (resolution.Width % 2 > 0)
                throw new ArgumentOutOfRangeException("resolution.Width", "Image width should be a multiple of 2.");
            width = resolution.Width;
            height = resolution.Height;
            effect = SharpDXFactory.CreateEffect(disposeCollector, context, "YuyvToColor");
            effect.Parameters["ImageWidth"].SetValue(width);
            effect.Parameters["ImageHeight"].SetValue(height);
            colorTexture = SharpDXFactory.CreateOutputTexture(disposeCollector, context.Device, width, height);
            effect.Parameters["ColorImage"].SetResource(colorTexture);
        }

        public Texture2DBase ProduceTexture(Buffer input)
        {
            effect.Parameters["YuyvImage"].SetResource(input);
            // There is one work item per two-pixel YUYV group: a 640 by 480 frame dispatches 320
            // by 480. The division is exact because the constructor rejects odd widths.
            effect.ApplyAndDispatchAuto(width / 2, height);
            return colorTexture;
        }
    }
}
