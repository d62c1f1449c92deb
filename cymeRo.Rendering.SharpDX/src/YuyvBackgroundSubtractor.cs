/*
 * Subtracts a stored YUYV background from each frame on the GPU using the YuyvSubtractBackground
 * effect. The constructor binds the image size, the background marker and the buffers prepared by
 * BackgroundSubtractorCore. Each Subtract call then binds only the new input and runs the Default
 * technique, or the Count technique, which also reads back the background area.
 */
using System;
using zalmeRa;
using cymeRo.Base.VideoSource;
using SharpDX.Toolkit.Graphics;
using Buffer = SharpDX.Toolkit.Graphics.Buffer;

namespace cymeRo.Rendering.SharpDX
{
    internal class YuyvBackgroundSubtractor : DisposableComponent, IBackgroundSubtractor
    {
        private readonly Effect effect;
        private readonly EffectTechnique defaultTechnique;
        private readonly EffectTechnique countTechnique;
        private readonly BackgroundSubtractorCore core;

        public YuyvBackgroundSubtractor(SharpDXContext context, VideoResolution resolution, byte[] background, BackgroundMarkers.YuyvMarker backgroundMarker)
        {
            // YUYV packs two horizontal pixels into one Y1 U Y2 V group, so an odd width would
            // leave a half group.
            if (resolution.Width % 2 > 0)
                throw new ArgumentOutOfRangeException("resolution.Width", "Image width should be a multiple of 2.");
            effect = SharpDXFactory.CreateEffect(disposeCollector, context, "YuyvSubtractBackground");
            defaultTechnique = effect.Techniques["Default"];
            countTechnique = effect.Techniques["Count"];
            effect.Parameters["ImageWidth"].SetValue(resolution.Width);
            effect.Parameters["ImageHeight"].SetValue(resolution.Height);
            // The marker components follow the same Y1, U, Y2, V order as the packed data.
            effect.Parameters["BackgroundMarker"].SetValue(new global::SharpDX.Int4(backgroundMarker.Y1, backgroundMarker.U, backgroundMarker.Y2, backgroundMarker.V));
            core = BackgroundSubtractorCore.New(disposeCollector, effect, resolution, 2, new global::SharpDX.Size2(2, 1), background);
            effect.Parameters["Background"].SetResource(core.BackgroundBuffer);
            effect.Parameters["Output"].SetResource(core.OutputBuffer);
            effect.Parameters["BackgroundPixelsCount"].SetResource(core.BackgroundCountBuffer);
        }

        public Buffer Subtract(Buffer inputBuffer)
        {
            RunEffect(inputBuffer, defaultTechnique);
            // The returned buffer is the one bound as the effect's Output in the constructor, so
            // the next call overwrites its contents.
            return core.OutputBuffer;
        }

        public Buffer Subtract(Buffer inputBuffer, out double backgroundArea)
        {
            RunEffect(inputBuffer, countTechnique);
            // The area is read only after the Count technique has run on this input.
            backgroundArea = core.GetBackgroundArea();
            return core.OutputBuffer;
        }

        private void RunEffect(Buffer inputBuffer, EffectTechnique technique)
        {
            // Input is the only effect parameter that changes per frame, so it must be set before
            // the core runs the technique.
            effect.Parameters["Input"].SetResource(inputBuffer);
            core.RunEffect(technique);
        }
    }
}
