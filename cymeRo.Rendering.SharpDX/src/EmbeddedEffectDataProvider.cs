/*
 * Loads compiled effects from resources embedded in this assembly and caches each by name, so
 * later requests for the same effect don't read or parse the stream again.
 */
namespace cymeRo.Rendering.SharpDX
{
    using System.Collections.Concurrent;
    using System.IO;
    using System.Reflection;
    using global::SharpDX.Toolkit.Graphics;

    internal class EmbeddedEffectDataProvider : IEffectDataProvider
    {
        private readonly ConcurrentDictionary<string, EffectData> cache = new ConcurrentDictionary<string, EffectData>();

        public EffectData GetEffectData(string effectName)
        {
            EffectData value;

            // The lock-free lookup serves cached effects. On a miss AddOrUpdate loads and stores
            // the effect, or keeps the value that another thread stored first.
            if (!this.cache.TryGetValue(effectName, out value))
            {
                value = this.cache.AddOrUpdate(
                    effectName,
                    key => LoadEffectData(key),
                    (key, data) => data);
            }

            return value;
        }

        private static EffectData LoadEffectData(string effectName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // For example, effect "X" in an assembly named "A" is read from resource
            // "A.Shaders.X.tkb".
            var resourceName = string.Format("{0}.Shaders.{1}.tkb", assembly.GetName().Name, effectName);

            using (var resource = assembly.GetManifestResourceStream(resourceName))
            {
                if (resource == null)
                {
                    // A missing resource throws, and nothing is cached, so a later call tries to
                    // load it again.
                    throw new IOException(string.Format("The effect {0} was not found.", effectName));
                }

                return EffectData.Load(resource);
            }
        }
    }
}
