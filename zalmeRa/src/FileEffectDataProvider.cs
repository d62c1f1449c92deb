using System.IO;

using SharpDX.Toolkit.Graphics;

namespace zalmeRa
{
    /// <summary>
    /// Provides effect data from files in a directory on disk.
    /// </summary>
    public class FileEffectDataProvider : EffectDataProviderBase
    {
        private readonly string baseDirectory;

        /// <summary>
        /// Constructs effect data provider that loads .tkb files from specified directory (set of effect names are inferred from filenames within provided directory).
        /// </summary>
        /// <param name="baseDirectory">
        /// Directory to load effect files from.
        /// </param>
        public FileEffectDataProvider(string baseDirectory)
        {
            this.baseDirectory = baseDirectory;
        }

        /// <inheritdoc />
        protected override EffectData TryGetEffectData(string effectName)
        {
            // effectName may contain subfolders; it is combined with the base directory as given.
            var path = Path.Combine(baseDirectory, effectName + ".tkb");
            if (!File.Exists(path))
                return null;
            using (var stream = File.OpenRead(path))
                return EffectData.Load(stream);
        }
    }
}
