/*
 * Declares lookup of compiled effect data by name, either directly or through a Try pattern.
 */
using SharpDX.Toolkit.Graphics;

namespace zalmeRa
{
    public interface IEffectDataProvider
    {
        EffectData GetEffectData(string effectName);
        bool TryGetEffectData(string effectName, out EffectData effectData);
    }
}
