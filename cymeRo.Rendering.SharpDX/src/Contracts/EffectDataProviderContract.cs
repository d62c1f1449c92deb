/*
 * Code Contracts class bound to IEffectDataProvider; its body only returns a default value.
 */
using System.Diagnostics.Contracts;
using SharpDX.Toolkit.Graphics;

namespace cymeRo.Rendering.SharpDX.Contracts
{
    [ContractClassFor(typeof(IEffectDataProvider))]
    internal abstract class EffectDataProviderContract : IEffectDataProvider
    {
        public EffectData GetEffectData(string effectName)
        {
            return default(EffectData);
        }
    }
}
