/*
 * Removes a stored depth background from each depth frame on the GPU, writing the result into an
 * output buffer held by a BackgroundSubtractorCore. The effect has two techniques: Default only
 * subtracts, while Count also fills a pixel-count buffer from which the core derives the
 * background area. Constant parameters and the core's buffers are bound once in the constructor.
 * Each call only rebinds the input and runs the chosen technique, so both Subtract overloads
 * return the same buffer, overwritten on every call.
 */
using zalleLixDepthSensorCalibration;
using zalmeRa;
using cymeRo.Base.VideoSource;
using SharpDX;
using SharpDX.Toolkit.Graphics;

namespace cymeRo.Rendering.SharpDX
{
    public class DepthBackgroundSubtractor : DisposableComponent, IBackgroundSubtractor
    {
        private readonly Effect effect;
        private readonly EffectTechnique defaultTechnique;
        private readonly EffectTechnique countTechnique;
        private readonly BackgroundSubtractorCore core;

        public DepthBackgroundSubtractor(SharpDXContext context, VideoResolution resolution, SpecDepthSensorModel specModel, 
            byte[] background, BackgroundMarkers.DepthMarker backgroundMarker)
        {
            // Width must be even; DepthTextureProducer applies the same rule because it dispatches
            // width / 2 columns.
            if (resolution.Width % 2 > 0)
            {
                throw new System.ArgumentOutOfRangeException(
                    nameof(resolution) + "." + nameof(VideoResolution.Width), "Image width should be a multiple of 2.");
            }

            effect = SharpDXFactory.CreateEffect(disposeCollector, context, "DepthSubtractBackground");
            defaultTechnique = effect.Techniques["Default"];
            countTechnique = effect.Techniques["Count"];

            effect.Parameters["ImageWidth"].SetValue(resolution.Width);
            effect.Parameters["ImageHeight"].SetValue(resolution.Height);
            // The threshold shift depends on the depth sensor model, so the same background is
            // compared differently for each sensor.
            effect.Parameters["ThresholdShift"].SetValue(DepthSensorsSpecifity.GetThresholdShiftForBackgroundSubtraction(specModel));
            effect.Parameters["BackgroundMarker"].SetValue(backgroundMarker.Depth);

            core = BackgroundSubtractorCore.New(disposeCollector, effect, resolution, 2, new Size2(2, 1), background);

            effect.Parameters["Background"]
                .SetResource(core.BackgroundBuffer);
            effect.Parameters["Output"]
                .SetResource(core.OutputBuffer);
            effect.Parameters["BackgroundPixelsCount"]
                .SetResource(core.BackgroundCountBuffer);
        }

        public Buffer Subtract(Buffer inputBuffer)
        {
            RunEffect(inputBuffer, defaultTechnique);
            return core.OutputBuffer;
        }

        /// <inheritdoc />
        public Buffer Subtract(Buffer inputBuffer, out double backgroundArea)
        {
            RunEffect(inputBuffer, countTechnique);
            backgroundArea = core.GetBackgroundArea();
            return core.OutputBuffer;
        }

        private void RunEffect(Buffer inputBuffer, EffectTechnique technique)
        {
            effect.Parameters["Input"].SetResource(inputBuffer);
            core.RunEffect(technique);
        }
    }
}
