using System.IO;
using System.IO.Compression;
using cymeRo.Rendering.SharpDX;
using zalmeRa;
using Xunit;

namespace cymeRo.Tests.Rendering
{
    public class GpuPipelineTests
    {
        /// <summary>
        /// The provider the pipeline factories take: compiled effects from the Shaders folder beside the assembly first,
        /// then from the zip &lt;AssemblyName&gt;.dat beside it; a missing effect is reported.
        /// </summary>
        [Fact]
        public void DefaultProviderReadsShadersFolderThenDatZipAndReportsMissingEffect()
        {
            var asm = typeof(GpuPipelineTests).Assembly;
            var dir = Path.GetDirectoryName(asm.Location);
            var shaders = Path.Combine(dir, "Shaders");
            var dat = Path.Combine(dir, asm.GetName().Name + ".dat");
            Directory.CreateDirectory(shaders);
            File.WriteAllBytes(Path.Combine(shaders, "InBoth.tkb"), new byte[] { 1, 2, 3 });
            using (var zip = new ZipArchive(File.Create(dat), ZipArchiveMode.Create))
            {
                foreach (var (name, bytes) in new[] { ("Shaders/InBoth.tkb", new byte[] { 9 }), ("Shaders/InZip.tkb", new byte[] { 4, 5 }) })
                    using (var entry = zip.CreateEntry(name).Open())
                        entry.Write(bytes, 0, bytes.Length);
            }
            try
            {
                var provider = EffectDataProviderFactory.DefaultForAssembly(asm);

                Assert.Equal(new byte[] { 1, 2, 3 }, provider.GetEffectData("InBoth").Bytes);
                Assert.Equal(new byte[] { 4, 5 }, provider.GetEffectData("InZip").Bytes);
                Assert.False(provider.TryGetEffectData("Missing", out _));
                Assert.Throws<IOException>(() => provider.GetEffectData("Missing"));
            }
            finally
            {
                Directory.Delete(shaders, true);
                File.Delete(dat);
            }
        }

        /// <summary>
        /// Without a Direct3D 11 GPU no device is made, so the GPU pipeline factories report unavailable and the
        /// recorder takes its CPU path.
        /// </summary>
        [Fact]
        public void GpuPipelineFactoriesAreUnavailableWithoutDirect3D11Gpu()
        {
            Assert.False(ColorCameraProcessingPipelineFactory.IsAvailable);
        }
    }
}
