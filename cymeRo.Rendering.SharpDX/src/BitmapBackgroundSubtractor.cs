/*
 * Removes the background from 24-bit RGB or BGR frames on the GPU, in the same way as the Bayer
 * subtractor. The constructor checks that the frame fits the 4×2 thread block and loads the
 * "24BitsSubtractBackground" effect. It sets the size and a marker ordered to match the byte
 * layout, then builds a BackgroundSubtractorCore with three bytes per pixel and binds its buffers.
 * Each Subtract call binds the input and runs either the plain or the counting technique, and both
 * calls return the core's one output buffer.
 */
using cymeRo.Base.VideoSource;
using System;
using zalmeRa;
using SharpDX;
using SharpDX.Toolkit.Graphics;
using Buffer = SharpDX.Toolkit.Graphics.Buffer;

namespace cymeRo.Rendering.SharpDX
{
    internal class BitmapBackgroundSubtractor : DisposableComponent, IBackgroundSubtractor
    {
        private readonly Effect effect;
        private readonly EffectTechnique defaultTechnique;
        private readonly EffectTechnique countTechnique;
        private readonly BackgroundSubtractorCore core;

        public BitmapBackgroundSubtractor(SharpDXContext context,
            ChannelDescriptor descriptor,
            byte[] background,
            BackgroundMarkers.RgbMarker backgroundMarker)
        {
            // These checks match the Size2(4, 2) pixels per thread below. For example, a width of
            // 642 fails because 642 % 4 is 2.
            if (descriptor.Resolution.Width % 4 > 0) {
                throw new ArgumentOutOfRangeException("descriptor.Resolution.Width", "Image width should be a multiple of 4.");
            }

            if (descriptor.Resolution.Height % 2 > 0) {
                throw new ArgumentOutOfRangeException("descriptor.Resolution.Height", "Image height should be a multiple of 2.");
            }

            effect = SharpDXFactory.CreateEffect(disposeCollector, context, "24BitsSubtractBackground");
            defaultTechnique = effect.Techniques["Default"];
            countTechnique = effect.Techniques["Count"];

            effect.Parameters["ImageWidth"].SetValue(descriptor.Resolution.Width);
            effect.Parameters["ImageHeight"].SetValue(descriptor.Resolution.Height);
            // backgroundMarker must be non-null, and the format must be BitmapBgr24 or BitmapRgb24.
            effect.Parameters["BackgroundMarker"].SetValue(ConvertBackgroundMarker(backgroundMarker, descriptor.Format));

            // Three bytes per pixel sizes the output buffer at TotalPixels × 3, e.g. 921600 bytes
            // for 640×480.
            core = BackgroundSubtractorCore.New(disposeCollector, effect, descriptor.Resolution, 3, new Size2(4, 2), background);

            effect.Parameters["Background"].SetResource(core.BackgroundBuffer);
            effect.Parameters["Output"].SetResource(core.OutputBuffer);
            effect.Parameters["BackgroundPixelsCount"].SetResource(core.BackgroundCountBuffer);
        }

        /// <summary>
        /// For example, R=1, G=2 and B=3 become (3,2,1) for BitmapBgr24 and (1,2,3) for
        /// BitmapRgb24. Any other format throws ArgumentOutOfRangeException.
        /// </summary>
        private static Int3 ConvertBackgroundMarker(BackgroundMarkers.RgbMarker marker, VideoFormat format)
        {
            switch (format) {
                case VideoFormat.BitmapBgr24:
                    // BitmapBgr24 pixels are stored B, G, R, so the marker is swapped to match.
                    // BitmapRgb24 keeps R, G, B.
                    return new Int3(marker.B, marker.G, marker.R);
                case VideoFormat.BitmapRgb24:
                    return new Int3(marker.R, marker.G, marker.B);
                default:
                    throw new ArgumentOutOfRangeException(nameof(format));
            }
        }

        /// <summary>
        /// The output buffer is shared across calls, so a caller must use or copy it before the
        /// next Subtract.
        /// </summary>
        public Buffer Subtract(Buffer inputBuffer)
        {
            RunEffect(inputBuffer, defaultTechnique);
            return core.OutputBuffer;
        }

        /// <summary>
        /// This overload also reads the counters back to the CPU to compute the background
        /// fraction.
        /// </summary>
        public Buffer Subtract(Buffer inputBuffer, out double backgroundArea)
        {
            RunEffect(inputBuffer, countTechnique);
            backgroundArea = core.GetBackgroundArea();
            return core.OutputBuffer;
        }

        private void RunEffect(Buffer inputBuffer, EffectTechnique technique)
        {
            // Input is rebound on every call because the source buffer can differ from frame to
            // frame.
            effect.Parameters["Input"].SetResource(inputBuffer);

            core.RunEffect(technique);
        }
    }
}
