using System.IO;
using System.Reflection;

using SharpDX.Toolkit.Graphics;

namespace zalmeRa
{
    /// <summary>
    /// Provides effect data embedded as resources within assembly, in form of .tkb file.
    /// </summary>
    public class EmbeddedEffectDataProvider : EffectDataProviderBase
    {
        private readonly Assembly loadShadersFrom;
        private readonly string namePrefix;

        /// <summary>
        /// Constructs effect data provider that loads embedded shaders from specified assembly, optionally embedded into specified resource folder.
        /// <para />
        /// Embedded shaders will have to be suffixed with .tkb, have [Exe/Library]Name.[resource folder('.' separated dirs)].Effect name ('/' replaced with '.') as resource name.
        /// </summary>
        /// <param name="loadShadersFrom">
        /// Assembly from which to load embedded shaders.
        /// </param>
        /// <param name="resourceFolder">
        /// Optional resource folder within specified assembly from which to load the shader from,
        /// default - null, meaning shader is embedded as '[Exe/Library]Name.EffectName.tkb'.
        /// </param>
        public EmbeddedEffectDataProvider(Assembly loadShadersFrom, string resourceFolder = null)
        {
            this.loadShadersFrom = loadShadersFrom;
            namePrefix = loadShadersFrom.GetName().Name + ".";
            if (!string.IsNullOrEmpty(resourceFolder))
            {
                // Trims leading and trailing dots and slashes so "a/b/" and "a.b" give the same
                // prefix "Asm.a.b.".
                var dirsWithDots = ReplaceDirSeparatorsWithDots(resourceFolder.Trim(new[] { '.', Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }));
                namePrefix = namePrefix + dirsWithDots + ".";
            }
        }

        /// <inheritdoc />
        protected override EffectData TryGetEffectData(string effectName)
        {
            // "sub/name" becomes "Asm.sub.name.tkb", matching how embedded resources are named.
            effectName = ReplaceDirSeparatorsWithDots(effectName);
            var resourceName = namePrefix + effectName + ".tkb";
            // A missing resource yields a null stream, reported as a miss rather than an error.
            using (var stream = loadShadersFrom.GetManifestResourceStream(resourceName))
                return stream == null ? null : EffectData.Load(stream);
        }

        private static string ReplaceDirSeparatorsWithDots(string s)
        {
            return s.Replace(Path.DirectorySeparatorChar, '.').Replace(Path.AltDirectorySeparatorChar, '.');
        }
    }
}
