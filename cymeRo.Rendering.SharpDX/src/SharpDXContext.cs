/*
 * Bundles a graphics device with the effect data provider used alongside it and exposes both
 * read-only; it neither creates nor disposes either one.
 */
namespace cymeRo.Rendering.SharpDX
{
    using global::SharpDX.Toolkit.Graphics;

    internal class SharpDXContext
    {
        private readonly GraphicsDevice device;
        private readonly IEffectDataProvider effectDataProvider;

        public SharpDXContext(GraphicsDevice device, IEffectDataProvider effectDataProvider)
        {
            this.device = device;
            this.effectDataProvider = effectDataProvider;
        }

        public GraphicsDevice Device
        {
            get { return this.device; }
        }

        public IEffectDataProvider EffectDataProvider
        {
            get { return this.effectDataProvider; }
        }
    }
}
