/*
 * Declares a lookup that turns an effect name into its EffectData.
 */
using SharpDX.Toolkit.Graphics;

namespace cymeRo.Rendering.SharpDX
{
    internal interface IEffectDataProvider
    {
        EffectData GetEffectData(string effectName);
    }
}
