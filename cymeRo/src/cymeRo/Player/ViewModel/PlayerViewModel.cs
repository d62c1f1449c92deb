using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cytaRia;
using cymeRo.Core.Player.Export;
using cymeRo.ViewModel;

namespace cymeRo.Player.ViewModel
{
    /// <summary>
    /// The player module: plays one recording at a time (opened from the recent records, the
    /// recorder's results or a dropped file) and offers the exports its tracks allow.
    /// </summary>
    internal sealed partial class PlayerViewModel : ModuleViewModelBase, IDisposable
    {
        private readonly PlaybackController playbackController = new PlaybackController();
        private readonly ExportViewModel export = new ExportViewModel();
        private readonly EditViewModel edit = new EditViewModel();
        private IFrameSource reader;
        private FramePlayer player;
        private string fileName;
        private bool isPlayTabSelected;
        private ExportFormat[] exportFormats = new ExportFormat[0];

        public PlayerViewModel()
        {
            CreateParts();
        }

        public override IEnumerable<string> ResourceNamesForRibbonTabs
        {
            get { return new[] { "PlayerPlayTab", "PlayerExportTab" }; }
        }

        public PlaybackController PlaybackController
        {
            get { return playbackController; }
        }

        public ExportViewModel Export
        {
            get { return export; }
        }

        public EditViewModel Edit
        {
            get { return edit; }
        }

        public bool IsPlayTabSelected
        {
            get { return isPlayTabSelected; }
            set { SetPropertyValue(value, ref isPlayTabSelected); }
        }

        /// <summary>
        /// The open recording, or null.
        /// </summary>
        public string FileName
        {
            get { return fileName; }
            private set { SetPropertyValue(value, ref fileName); }
        }

        /// <summary>
        /// AVI when the recording has a colour track, WAV when it has a sound track, PNG when it has
        /// a depth track.
        /// </summary>
        public IReadOnlyList<ExportFormat> ExportFormats
        {
            get { return exportFormats; }
            private set { SetPropertyValue(value.ToArray(), ref exportFormats, nameof(ExportFormats)); }
        }

        /// <summary>
        /// Raised when playback in either direction stops.
        /// </summary>
        public event EventHandler PlaybackPaused;

        /// <summary>
        /// Opens the recording in place of the one open; a file that can't be played throws and
        /// leaves the open one playing.
        /// </summary>
        public void OpenFile(string fileName)
        {
            var newReader = new FrameReader(File.OpenRead(fileName), true);
            FramePlayer newPlayer;
            try
            {
                newPlayer = new FramePlayer(newReader, ServiceLocator.GetRequiredService<CodecFactory>(), ServiceLocator.GetService<IStreamFactory>());
            }
            catch
            {
                newReader.Dispose();
                throw;
            }
            Close();
            reader = newReader;
            player = newPlayer;
            player.AddStopped(OnPlayerStopped);
            FileName = fileName;
            var tracks = player.GetTracks().OfType<DeviceSource>().ToArray();
            var formats = new List<ExportFormat>();
            if (tracks.Any(track => !track.HasAgvSettings()))
                formats.Add(ExportFormat.Avi);
            if (DeviceInfo2.Create(reader) != null)
                formats.Add(ExportFormat.Wave);
            if (tracks.Any(track => track.HasAgvSettings()))
                formats.Add(ExportFormat.DepthPng);
            ExportFormats = formats;
            PlaybackController.Player = player;
            OnRecordingChanged();
        }

        public void Close()
        {
            if (player == null)
                return;
            PlaybackController.Player = null;
            player.RemoveStopped(OnPlayerStopped);
            player.Dispose();
            reader.Dispose();
            player = null;
            reader = null;
            FileName = null;
            ExportFormats = new ExportFormat[0];
            OnRecordingChanged();
        }

        public void Dispose()
        {
            Close();
        }

        private void OnPlayerStopped(object sender, EventArgs e)
        {
            DelegateHelper.RaiseEvent(this, PlaybackPaused);
        }

        /// <summary>
        /// The screens and the export and edit commands (PlayerViewModel.ExportAndEdit.cs) are created here.
        /// </summary>
        partial void CreateParts();

        partial void OnRecordingChanged();
    }
}
