using System.IO;

using SharpDX.Toolkit.Graphics;


namespace zalmeRa
{
    /// <summary>
    /// Base for <see cref="IEffectDataProvider"/> default implementations.
    /// </summary>
    public abstract class EffectDataProviderBase : IEffectDataProvider
    {
        /// <summary>
        /// Try to get effect data.
        /// </summary>
        /// <param name="effectName">
        /// Name of the effect.
        /// </param>
        /// <returns>
        /// Requested effect data or null if not found.
        /// </returns>
        protected abstract EffectData TryGetEffectData(string effectName);

        /// <inheritdoc />
        public EffectData GetEffectData(string effectName)
        {
            // Turns a miss into an IOException; callers that expect misses should use the Try
            // form.
            return TryGetEffectData(effectName) ?? throw new IOException("Effect '" + effectName + "' not found.");
        }

        /// <inheritdoc />
        public bool TryGetEffectData(string effectName, out EffectData effectData)
        {
            // Null means "not found"; providers must not use null for anything else.
            effectData = TryGetEffectData(effectName);
            return effectData != null;
        }
    }
}
