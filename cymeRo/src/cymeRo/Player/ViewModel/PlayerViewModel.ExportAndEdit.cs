using System.IO;
using System.Linq;
using System.Windows.Input;
using cytaRia;
using cymeRo.Core.Player.Export;
using zensaNix;

namespace cymeRo.Player.ViewModel
{
    /// <summary>
    /// The player's screens and what is done with the selected ones: export (AVI of the colour
    /// screens, WAV, PNG of the depth screens) and edit (a copy of the recording keeping the selected
    /// screens' tracks).
    /// </summary>
    internal sealed partial class PlayerViewModel
    {
        private ScreenManager screenManager;
        private DelegateCommand exportCommand;
        private DelegateCommand saveSelectedCommand;

        public ScreenManager ScreenManager
        {
            get { return screenManager; }
        }

        /// <summary>
        /// Its parameter is the ExportFormat.
        /// </summary>
        public ICommand ExportCommand
        {
            get { return exportCommand; }
        }

        public ICommand SaveSelectedCommand
        {
            get { return saveSelectedCommand; }
        }

        partial void CreateParts()
        {
            screenManager = new ScreenManager(PlaybackController);
            screenManager.SelectionChanged += (sender, e) => InvalidateCommands();
            exportCommand = new DelegateCommand(p => RunExport((ExportFormat)p), p => p is ExportFormat format && CanExport(format));
            saveSelectedCommand = new DelegateCommand(SaveSelected, () => FileName != null && ScreenManager.GetSelectedChannels().Any());
        }

        partial void OnRecordingChanged()
        {
            ScreenManager.RecreateScreens(player?.GetTracks());
            InvalidateCommands();
        }

        private void InvalidateCommands()
        {
            exportCommand.InvalidateCanExecute();
            saveSelectedCommand.InvalidateCanExecute();
        }

        /// <summary>
        /// The video takes the selected screens when only colour screens are selected, the depth
        /// images when only depth screens are; the sound needs no selection.
        /// </summary>
        private bool CanExport(ExportFormat format)
        {
            if (!ExportFormats.Contains(format) || Export.Task != null)
                return false;
            switch (format)
            {
                case ExportFormat.Avi:
                    return ScreenManager.GetSelectedColorChannels().Any() && ScreenManager.AreOnlyColorScreensSelected();
                case ExportFormat.DepthPng:
                    return ScreenManager.GetSelectedDepthChannels().Any() && ScreenManager.AreOnlyDepthScreensSelected();
                default:
                    return true;
            }
        }

        private void RunExport(ExportFormat format)
        {
            var target = ServiceLocator.GetRequiredService<IDialogService>().CreatePrompt(null, Path.ChangeExtension(FileName, null), ExportFormatHelper.GetDescription(format, out _));
            if (target == null)
                return;
            var layout = OptionalGrid.FromSequence(ScreenManager.GetSelectedColorChannels().Select(channel => new FrameSize(channel.GetVendorId(), channel.GetProductId())));
            var depthCameras = ScreenManager.GetSelectedDepthChannels().Select(channel => channel.GetProductId()).ToArray();
            Export.RunTask(FileName, layout, depthCameras, FrameRange.FromCount(player.FrameCount), target.FileName, format);
            InvalidateCommands();
        }

        private void SaveSelected()
        {
            var target = ServiceLocator.GetRequiredService<IDialogService>().CreatePrompt(null, FileName, ImageFileTypes.Default.FileDialogFilter);
            if (target == null)
                return;
            var kept = ScreenManager.GetSelectedChannels().Select(channel => new BackgroundEvaluationTask.StageFrame(channel.GetVendorId(), channel.GetProductId()));
            Edit.RunPartialCopy(FileName, kept, FrameRange.FromCount(player.FrameCount), target.FileName);
        }
    }
}
