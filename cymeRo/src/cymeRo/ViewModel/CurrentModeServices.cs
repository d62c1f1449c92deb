using cytaRia;
using cymeRo.Core.Player.Export;
using SharpAvi;

namespace cymeRo.ViewModel
{
    /// <summary>
    /// Creates the background tasks of the program's current jobs through the services it registered.
    /// </summary>
    internal static class CurrentModeServices
    {
        /// <summary>
        /// The export task for the chosen format, built by the export factory over the registered codec
        /// factory; it is not started.
        /// </summary>
        public static IBackgroundTask CreateExportTask(string inputFileName, OptionalGrid videoLayout, int[] selectedDepthCameraIndices, FrameRange videoInterval, string outputFileName, ExportFormat exportFormat, FourCC codec, int compressionQuality)
        {
            var settings = new ExportSettings
            {
                ExportFormat = exportFormat,
                InputFileName = inputFileName,
                OutputFileName = outputFileName,
                Layout = videoLayout,
                SelectedDepthCameraIndices = selectedDepthCameraIndices,
                Codec = codec,
                CompressionQuality = compressionQuality,
                VideoInterval = videoInterval
            };
            return new ExportFactory(ServiceLocator.GetRequiredService<CodecFactory>()).CreateExport(settings);
        }
    }
}
