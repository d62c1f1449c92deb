/*
 * Loads compiled effect data by name from a zip archive on disk, optionally under a folder inside
 * it. A missing archive or entry yields null. Each lookup reopens the archive and reads the
 * matching entry fully into memory before parsing it.
 */
using System;
using System.IO;
using System.IO.Compression;
using SharpDX.Toolkit.Graphics;

namespace zalmeRa
{
    public class ZipEffectDataProvider : EffectDataProviderBase
    {
        private readonly string zipFilePath;
        private readonly string baseZipFolder;

        public ZipEffectDataProvider(string zipFilePath, string baseZipFolder = null)
        {
            this.zipFilePath    = zipFilePath;
            this.baseZipFolder  = baseZipFolder;
        }

        protected override EffectData TryGetEffectData(string effectName)
        {
            if (!File.Exists(zipFilePath)) {
                return null;
            }
            using (var fs = File.OpenRead(zipFilePath))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Read)) {
                // For example, folder "fx" and effect "Blur" give "fx\Blur.tkb" on Windows, then
                // "fx/Blur.tkb", because zip entry names use forward slashes. A null folder gives
                // "Blur.tkb".
                var name = Path.Combine(baseZipFolder ?? string.Empty, effectName) + ".tkb";
                name = name.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
                var entry = zip.GetEntry(name);
                if (entry == null) {
                    return null;
                }
                using (var stream = entry.Open())
                using (var memory = new MemoryStream((int)entry.Length)) {
                    stream.CopyTo(memory);
                    return EffectData.Load(memory.GetBuffer());
                }
            }
        }
    }
}
