/*
 * Carries the parameters of a single export as a plain mutable object, from file names and format
 * through the grid layout and camera selection to the SharpAvi codec, quality and frame range.
 * Every property passes straight to its backing field with no validation or defaults, so a caller
 * must fill each value before use.
 */
using SharpAvi;

namespace cymeRo.Core.Player.Export
{
    sealed class ExportSettings
    {
        private ExportFormat exportFormat;
        private string inputFileName;
        private string outputFileName;
        private OptionalGrid layout;
        private int[] selectedDepthCameraIndices;
        /// <summary>
        /// FourCC is SharpAvi's four-character codec identifier.
        /// </summary>
        private FourCC codec;
        private int compressionQuality;
        private FrameRange videoInterval;

        public ExportFormat ExportFormat { get => exportFormat; set => exportFormat = value; }
        public string InputFileName { get => inputFileName; set => inputFileName = value; }
        public string OutputFileName { get => outputFileName; set => outputFileName = value; }
        public OptionalGrid Layout { get => layout; set => layout = value; }
        /// <summary>
        /// The array reference is stored and returned as is, so later changes the caller makes to
        /// it show up here.
        /// </summary>
        public int[] SelectedDepthCameraIndices { get => selectedDepthCameraIndices; set => selectedDepthCameraIndices = value; }
        public FourCC Codec { get => codec; set => codec = value; }
        public int CompressionQuality { get => compressionQuality; set => compressionQuality = value; }
        public FrameRange VideoInterval { get => videoInterval; set => videoInterval = value; }
    }
}
