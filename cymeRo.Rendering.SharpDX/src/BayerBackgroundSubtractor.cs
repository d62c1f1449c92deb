/*
 * Removes the background from Bayer-mosaic frames on the GPU. The constructor checks that the
 * frame size fits the 4×2 thread block. It then loads the effect, sets its marker, threshold and
 * size parameters, builds a BackgroundSubtractorCore and binds the core's buffers to the shader.
 * Each Subtract call binds the input buffer and runs either the plain or the counting technique.
 * Both calls return the core's single shared output buffer.
 */
using System;
using zalmeRa;
using cymeRo.Base.VideoSource;
using SharpDX;
using SharpDX.Toolkit.Graphics;
using Buffer = SharpDX.Toolkit.Graphics.Buffer;

namespace cymeRo.Rendering.SharpDX
{
    internal class BayerBackgroundSubtractor : DisposableComponent, IBackgroundSubtractor
    {
        private readonly Effect shader;
        private readonly EffectTechnique defaultTechnique;
        private readonly EffectTechnique countTechnique;
        private readonly BackgroundSubtractorCore core;

        public BayerBackgroundSubtractor(
            SharpDXContext context,
            ChannelDescriptor descriptor,
            byte[] background,
            BackgroundMarkers.BayerMarker backgroundMarker)
        {
            // Width must divide by 4 and height by 2 to match the Size2(4, 2) pixels per thread
            // passed to the core below. Otherwise integer division there would leave edge pixels
            // unprocessed.
            if (descriptor.Resolution.Width % 4 > 0) {
                throw new ArgumentOutOfRangeException("descriptor.Resolution.Width", "Image width should be a multiple of 4.");
            }

            if (descriptor.Resolution.Height % 2 > 0) {
                throw new ArgumentOutOfRangeException("descriptor.Resolution.Height", "Image height should be a multiple of 2.");
            }

            shader = SharpDXFactory.CreateEffect(disposeCollector, context, "BayerSubtractBackground");
            defaultTechnique = shader.Techniques["Default"];
            countTechnique = shader.Techniques["Count"];

            shader.Parameters["BackgroundMarker"].SetValue(ConvertBackgroundMarker(backgroundMarker, descriptor.Format));
            // The per-pixel difference threshold is fixed at 10 and cannot be changed by callers.
            shader.Parameters["PixelDiffThreshold"].SetValue(10);
            shader.Parameters["ImageWidth"].SetValue(descriptor.Resolution.Width);
            shader.Parameters["ImageHeight"].SetValue(descriptor.Resolution.Height);

            // One byte per Bayer sample, so the output buffer holds exactly TotalPixels bytes.
            core = BackgroundSubtractorCore.New(disposeCollector, shader, descriptor.Resolution, 1, new Size2(4, 2), background);

            shader.Parameters["Background"].SetResource(core.BackgroundBuffer);
            shader.Parameters["Output"].SetResource(core.OutputBuffer);
            shader.Parameters["BackgroundPixelsCount"].SetResource(core.BackgroundCountBuffer);
        }

        /// <summary>
        /// Reorders the marker into the sample order of the mosaic. With R=200, G1=10, G2=20 and
        /// B=30, Rggb gives (200,10,20,30) and Grbg gives (10,200,30,20). Any other format throws.
        /// </summary>
        private static Int4 ConvertBackgroundMarker(BackgroundMarkers.BayerMarker marker, VideoFormat format)
        {
            switch (format) {
                case VideoFormat.BayerRggb:
                    return new Int4(marker.R, marker.G1, marker.G2, marker.B);
                case VideoFormat.BayerGrbg:
                    return new Int4(marker.G1, marker.R, marker.B, marker.G2);
                default:
                    throw new ArgumentOutOfRangeException(nameof(format));
            }
        }

        /// <summary>
        /// The returned buffer is the same object on every call and is overwritten by the next
        /// Subtract.
        /// </summary>
        public Buffer Subtract(Buffer inputBuffer)
        {
            RunEffect(inputBuffer, defaultTechnique);
            return core.OutputBuffer;
        }

        /// <summary>
        /// This overload runs the Count technique and then reads the counters back, which adds a
        /// GPU-to-CPU transfer on each call.
        /// </summary>
        public Buffer Subtract(Buffer inputBuffer, out double backgroundArea)
        {
            RunEffect(inputBuffer, countTechnique);
            backgroundArea = core.GetBackgroundArea();
            return core.OutputBuffer;
        }

        private void RunEffect(Buffer inputBuffer, EffectTechnique technique)
        {
            // Input is rebound on every call because callers may pass a different buffer each
            // frame.
            shader.Parameters["Input"].SetResource(inputBuffer);

            core.RunEffect(technique);
        }
    }
}
