/*
 * Sets up an export of one color video channel from an input recording to an AVI file and hands it
 * to a task runner as a queued task. Every change of the input file name drops the current player,
 * opens a new reader and player, and lists the non-depth video channels. Choosing a channel routes
 * only that channel's frames into a preview bitmap, and a successful open also proposes an output
 * name ending in "avi". Output name changes queue a deferred check that sets a warning, and codec
 * and quality are kept in a registry value between uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using cytaRia;
using ellaZa;
using ellaZa.Player;
using ellaZa.WpfTools;
using zensaNix;
using SharpAvi;
using SharpAvi.Codecs;

namespace cymeRo.Converter.ViewModel
{
    class AddExportTaskViewModel : ViewModelBase
    {
        private const string REGISTRY_VALUE_NAME = "Export";

        private readonly TaskRunner taskRunner;
        private VideoReader reader;
        private Player player;

        private string inputFileName;
        private string inputErrorMessage;
        private Tuple<VideoChannel, string>[] channelsForExport;
        private VideoChannel selectedChannel;

        private WriteableBitmap previewBitmap;

        private string outputFileName;
        private string outputWarningMessage;

        private readonly CodecInfo[] availableCodecs;
        private FourCC selectedCodec;
        private int compressionQuality = 70;

        private bool needCheckOutputFileName;

        private readonly DelegateCommand cancelCommand;
        private readonly DelegateCommand addTaskCommand;

        public AddExportTaskViewModel(TaskRunner taskRunner)
        {
            this.taskRunner = taskRunner;

            availableCodecs = GetAvailableCodecs();
            // With the two built-in codecs always listed first, index 2 is the first external
            // codec when one exists; with exactly two entries Min(1, 2) picks Motion JPEG.
            // RestoreSettings may still replace this choice.
            SelectedCodec = AvailableCodecs[Math.Min(AvailableCodecs.Length - 1, 2)].Codec;

            cancelCommand = new DelegateCommand(Cancel);
            // The add command is enabled only while there is no input error; the OnPropertyChanged
            // override re-evaluates it whenever HasInputError is raised.
            addTaskCommand = new DelegateCommand(AddTask, () => !HasInputError);

            // The file name is still null here, so this sets "No input file selected." and the add
            // command starts disabled. RestoreSettings runs afterwards so a stored codec overrides
            // the default above.
            OnInputFileNameChanged();
            RestoreSettings();
        }

        public string InputFileName
        {
            get { return inputFileName; }
            set
            {
                SetPropertyValue(value, ref inputFileName, "InputFileName");
                // Runs on every assignment, so setting the same name again still reopens the file.
                OnInputFileNameChanged();
            }
        }

        public string InputErrorMessage
        {
            get { return inputErrorMessage; }
            private set { SetPropertyValue(value, ref inputErrorMessage, "InputErrorMessage", "HasInputError"); }
        }

        public bool HasInputError
        {
            get { return !string.IsNullOrEmpty(InputErrorMessage); }
        }

        public IEnumerable<Tuple<VideoChannel, string>> ChannelsForExport
        {
            get { return channelsForExport; }
            // Null is stored as an empty array, so the list can be cleared by assigning null.
            private set { SetPropertyValue((value ?? new Tuple<VideoChannel, string>[0]).ToArray(), ref channelsForExport, "ChannelsForExport"); }
        }

        public VideoChannel SelectedChannel
        {
            get { return selectedChannel; }
            set
            {
                SetPropertyValue(value, ref selectedChannel, "SelectedChannel");
                SetupPreviewBitmap();
            }
        }

        #region Open input file

        private void OpenInputFile()
        {
            if (string.IsNullOrEmpty(InputFileName))
            {
                InputErrorMessage = "No input file selected.";
                return;
            }
            try
            {
                reader = new VideoReader(File.OpenRead(InputFileName));
                player = new Player(reader, new JpegDecompressorFactory(), null);
            }
            catch (Exception ex)
            {
                InputErrorMessage = string.Format("Could not open input file: {0}", ex.Message);
                return;
            }
            // MaxFrameIndex and FramesPerSecond are computed from player and reader, so the view
            // must be told to re-read them after a new file opens.
            OnPropertiesChanged("MaxFrameIndex", "FramesPerSecond");
            PreviewFrameIndex = 0;
            ChannelsForExport = player.Channels.OfType<VideoChannel>().Where(c => !c.IsDepth)
                .Select(c => new Tuple<VideoChannel, string>(c, GetChannelDescription(c)));
            if (!ChannelsForExport.Any())
            {
                InputErrorMessage = "There are no color channels in the input file. Only color information can be exported to AVI.";
                return;
            }
            // A channel is selected before the error is cleared, so a cleared error implies
            // SelectedChannel is set, which AddTask depends on.
            SelectedChannel = ChannelsForExport.First().Item1;
            InputErrorMessage = null;
        }

        private static string GetChannelDescription(IChannel channel)
        {
            if (!string.IsNullOrEmpty(channel.DeviceModel))
            {
                // Indexes are shown one-based: TrackIndex 0 and ItemIndex 2 give "Track 1 Item 3".
                return string.Format("Track {0} Item {1} ({2})", channel.TrackIndex + 1, channel.ItemIndex + 1, channel.DeviceModel);
            }
            else
            {
                return string.Format("Track {0} Item {1}", channel.TrackIndex + 1, channel.ItemIndex + 1);
            }
        }

        public int MaxFrameIndex
        {
            // A player with 100 frames gives 99; without a player the slider range collapses to 0.
            get { return player == null ? 0 : player.FrameCount - 1; }
        }

        public int FramesPerSecond
        {
            // Rounded to whole frames, so 29.97 becomes 30; without a reader it falls back to 1.
            get { return reader == null ? 1 : (int)Math.Round(reader.Header.FramesPerSecond); }
        }

        public int PreviewFrameIndex
        {
            get
            {
                return player == null ? 0 : player.FrameIndex;
            }
            set
            {
                if (player != null)
                {
                    // Clamped into the valid range: with 100 frames, 150 becomes 99 and -5 becomes
                    // 0.
                    player.FrameIndex = Math.Max(Math.Min(value, player.FrameCount - 1), 0);
                    OnPropertyChanged("PreviewFrameIndex");
                }
            }
        }

        public WriteableBitmap PreviewBitmap
        {
            get { return previewBitmap; }
            private set { SetPropertyValue(value, ref previewBitmap, "PreviewBitmap"); }
        }

        /// <summary>
        /// Called on every channel change; a null channel only clears the bitmap and leaves the
        /// channels' renderers as they were.
        /// </summary>
        private void SetupPreviewBitmap()
        {
            if (SelectedChannel == null)
            {
                PreviewBitmap = null;
                return;
            }
            PixelFormat pixelFormat = SelectedChannel.BitmapFormat.ToPixelFormat();
            // Sized to the channel's image at 96 dpi with the channel's own pixel format, so raw
            // frame bytes can be written without conversion.
            PreviewBitmap = new WriteableBitmap(SelectedChannel.ImageWidth, SelectedChannel.ImageHeight, 96, 96, pixelFormat, null);
            var renderer = new WriteableBitmapRenderer(PreviewBitmap);
            foreach (var ch in player.Channels)
            {
                // Every other channel loses its renderer, so only the selected channel draws into
                // the preview.
                ch.Renderer = ch == SelectedChannel ? renderer : null;
            }
        }

        /// <summary>
        /// Copies each frame in two steps: bytes go into a private buffer at render time, then a
        /// write into the bitmap is queued on the bitmap's dispatcher. The lock on the buffer keeps
        /// a copy-in and a copy-out from overlapping; if another frame arrives before a queued
        /// write runs, the bitmap shows that newer frame.
        /// </summary>
        class WriteableBitmapRenderer : IImageRenderer
        {
            private readonly WriteableBitmap bitmap;
            private readonly byte[] buffer;
            private readonly Int32Rect sourceRect;

            public WriteableBitmapRenderer(WriteableBitmap bitmap)
            {
                this.bitmap = bitmap;
                // The buffer uses the bitmap's row stride, and exactly buffer.Length bytes are
                // copied from each image, so the image bits must be at least height times stride
                // long.
                buffer = new byte[bitmap.PixelHeight * bitmap.BackBufferStride];
                sourceRect = new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight);
            }

            public void Render(IProducedImage image)
            {
                image.AccessBits(CopyFromImageToBuffer);
                bitmap.Dispatcher.BeginInvoke(new Action(CopyFromBufferToBitmap));
            }

            private void CopyFromImageToBuffer(byte[] imageBits)
            {
                lock (buffer)
                {
                    Buffer.BlockCopy(imageBits, 0, buffer, 0, buffer.Length);
                }
            }

            private void CopyFromBufferToBitmap()
            {
                lock (buffer)
                {
                    bitmap.WritePixels(sourceRect, buffer, bitmap.BackBufferStride, 0);
                }
            }
        }

        #endregion

        #region Output & options

        public string OutputFileName
        {
            get { return outputFileName; }
            set
            {
                SetPropertyValue(value, ref outputFileName, "OutputFileName");
                // The flag lets several quick edits share one check: the first queued
                // CheckOutputFileName clears it, and the later queued calls return immediately.
                needCheckOutputFileName = true;
                var contextProvider = ServiceLocator.GetRequiredService<IWpfContext>();
                // Background priority delays the check until higher-priority dispatcher work has
                // run.
                contextProvider.Dispatcher.BeginInvoke(new Action(CheckOutputFileName), DispatcherPriority.Background);
            }
        }

        public string OutputWarningMessage
        {
            get { return outputWarningMessage; }
            private set { SetPropertyValue(value, ref outputWarningMessage, "OutputWarningMessage", "HasOutputWarning"); }
        }

        public bool HasOutputWarning
        {
            get { return !string.IsNullOrEmpty(OutputWarningMessage); }
        }

        public CodecInfo[] AvailableCodecs
        {
            get { return availableCodecs; }
        }

        public FourCC SelectedCodec
        {
            get { return selectedCodec; }
            set { SetPropertyValue(value, ref selectedCodec, "SelectedCodec", "CodecSupportsQuality"); }
        }

        public bool CodecSupportsQuality
        {
            get { return SelectedCodec != KnownFourCCs.Codecs.Uncompressed; }
        }

        public int CompressionQuality
        {
            get { return compressionQuality; }
            set { SetPropertyValue(value, ref compressionQuality, "CompressionQuality"); }
        }

        private void CheckOutputFileName()
        {
            if (!needCheckOutputFileName) return;

            // Order matters: an existing file wins over a wrong extension, and an empty name
            // clears the warning.
            if (string.IsNullOrEmpty(OutputFileName))
            {
                OutputWarningMessage = null;
            }
            else if (File.Exists(OutputFileName))
            {
                OutputWarningMessage = "The file with this name already exists and will be overwritten.";
            }
            else if (String.Compare(GetFileExtensionOrNull(OutputFileName), ".avi", true) != 0)
            {
                // The comparison ignores case, so "CLIP.AVI" passes; a path whose extension cannot
                // be read yields null and gets this warning.
                OutputWarningMessage = "The recommended extension for the file is '.avi'.";
            }
            else
            {
                OutputWarningMessage = null;
            }
            needCheckOutputFileName = false;
        }

        private static CodecInfo[] GetAvailableCodecs()
        {
            var codecs = new List<CodecInfo>();
            codecs.Add(new CodecInfo(KnownFourCCs.Codecs.Uncompressed, "(none)"));
            codecs.Add(new CodecInfo(KnownFourCCs.Codecs.MotionJpeg, "Motion JPEG"));
            // External codecs are appended after the two built-in ones, which keeps the default
            // index in the constructor meaningful.
            var externalCodecs = Mpeg4VideoEncoder.GetAvailableCodecs().AsEnumerable();
            if (Environment.Is64BitProcess) externalCodecs = externalCodecs.Where(ci => ci.Codec != KnownFourCCs.Codecs.Xvid); // Xvid is not supported in 64-bit mode
            codecs.AddRange(externalCodecs);
            return codecs.ToArray();
        }

        private static string GetFileExtensionOrNull(string path)
        {
            try
            {
                return Path.GetExtension(path);
            }
            catch (ArgumentException)
            {
                // Turns an ArgumentException from Path.GetExtension into null so the warning check
                // cannot throw.
                return null;
            }
        }

        private void RestoreSettings()
        {
            // The stored text has the form "codec,quality", with the codec written as its unsigned
            // FourCC number; if no value is stored, the defaults stay.
            string settings = RegistryHelper.RestoreStringValue(REGISTRY_VALUE_NAME, null);
            if (settings == null) return;
            // At most two parts are taken, so any text after the first comma is parsed as the
            // quality.
            var chunks = settings.Split(new[] { ',' }, 2);
            if (chunks.Length > 0)
            {
                uint codec = 0;
                // A stored codec is accepted only if it is in the current list, so for example an
                // Xvid value read by a 64-bit process is ignored.
                if (uint.TryParse(chunks[0], NumberStyles.Any, CultureInfo.InvariantCulture, out codec)
                    && AvailableCodecs.Any(ci => (uint)ci.Codec == codec))
                {
                    SelectedCodec = (FourCC)codec;
                }
            }
            int quality = 0;
            if (chunks.Length > 1 && int.TryParse(chunks[1], NumberStyles.Any, CultureInfo.InvariantCulture, out quality))
            {
                // Clamped to 1..100: a stored "150" gives 100 and "0" gives 1.
                CompressionQuality = Math.Min(Math.Max(quality, 1), 100);
            }
        }

        private void StoreSettings()
        {
            // Written with the invariant culture so RestoreSettings parses it the same way on any
            // locale.
            string settings = string.Format(CultureInfo.InvariantCulture, "{0},{1}", (uint)SelectedCodec, CompressionQuality);
            RegistryHelper.StoreValueForCurrentUser(REGISTRY_VALUE_NAME, settings);
        }

        #endregion

        #region Commands

        public event EventHandler CloseRequested;

        public ICommand CancelCommand { get { return cancelCommand; } }

        public ICommand AddTaskCommand { get { return addTaskCommand; } }

        #endregion

        private void Cancel()
        {
            Close();
        }

        private void AddTask()
        {
            var task = new ExportTask
            {
                InputFileName = InputFileName,
                OutputFileName = OutputFileName,
                TrackIndex = SelectedChannel.TrackIndex,
                ItemIndex = SelectedChannel.ItemIndex,
                Codec = SelectedCodec,
                CompressionQuality = CompressionQuality,
            };
            taskRunner.EnqueueNewTask(task);
            // Settings are saved only when a task is added, never on cancel.
            StoreSettings();
            Close();
        }

        private void Close()
        {
            // Releases the player before listeners react to the close request.
            Dispose();
            RaiseEvent(CloseRequested);
        }

        private void Dispose()
        {
            // Clearing the channel first drops the preview bitmap through SetupPreviewBitmap
            // before the player is disposed.
            SelectedChannel = null;
            ChannelsForExport = null;
            if (player != null)
            {
                player.Dispose();
                player = null;
            }
            reader = null;
        }

        private void OnInputFileNameChanged()
        {
            // Releases the previous file's player before opening the new one, and leaves the view
            // model empty if the new open fails.
            Dispose();
            OpenInputFile();
            if (!HasInputError)
            {
                // Goes through the OutputFileName setter, so a check is queued; "C:\rec\a.oni"
                // becomes "C:\rec\a.avi", replacing any name typed before.
                OutputFileName = Path.ChangeExtension(InputFileName, "avi");
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            switch (propertyName)
            {
                // HasInputError has no setter of its own; it is raised together with
                // InputErrorMessage, and this is where the add command is refreshed.
                case "HasInputError":
                    addTaskCommand.InvalidateCanExecute();
                    break;
            }
        }
    }
}
