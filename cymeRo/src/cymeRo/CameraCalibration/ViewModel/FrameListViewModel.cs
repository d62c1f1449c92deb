/*
 * Keeps an ordered list of the video frames chosen for calibration and ties its selection to the
 * playback position. Frames are added or removed with the toggle command or the
 * ContainsCurrentFrame setter, and both work only while a video is open and not playing. Each
 * added frame gets a Bgr24 bitmap from the factory and starts its marker detection. Playback
 * changes drive the list: a new player clears it, a change in play state re-evaluates the toggle
 * command, and a new frame index selects the matching item. A selection made by the user seeks
 * playback to that frame. A selection made in response to playback is flagged, so it does not seek
 * back.
 */
using cymeRo.ViewModel;
using zalleLixSkeletonModels;
using zensaNix;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace cymeRo.CameraCalibration.ViewModel
{
    internal class FrameListViewModel : ViewModelBase
    {
        private readonly PlaybackController playback;
        private readonly Func<int, BitmapSource> frameBitmapFactory;
        private readonly ObservableCollection<FrameViewModel> items = new ObservableCollection<FrameViewModel>();
        private readonly ReadOnlyObservableCollection<FrameViewModel> readOnlyItems;
        private FrameViewModel selectedItem;
        private readonly AsyncDelegateCommand toggleCurrentFrameCommand;
        /// <summary>
        /// This is true only while OnCurrentFrameChanged sets SelectedItem, so that selection does
        /// not call GoToFrame.
        /// </summary>
        private bool ignoreSelectedItemChanged;

        public FrameListViewModel(PlaybackController playback, Func<int, BitmapSource> frameBitmapFactory)
        {
            this.playback = playback;
            this.frameBitmapFactory = frameBitmapFactory;
            readOnlyItems = new ReadOnlyObservableCollection<FrameViewModel>(items);
            // Subscribers get every change as plain EventArgs, without the details of what
            // changed.
            items.CollectionChanged += (_, __) => ItemsCollectionChanged?.Invoke(this, EventArgs.Empty);

            toggleCurrentFrameCommand = new AsyncDelegateCommand(
                ToggleCurrentFrameAsync,
                CanToggleFrame,
                false);

            playback.PropertyChanged += Playback_PropertyChanged;
        }

        public ReadOnlyObservableCollection<FrameViewModel> Items => readOnlyItems;


        public event EventHandler ItemsCollectionChanged;


        public FrameViewModel SelectedItem
        {
            get => selectedItem;
            set
            {
                if (SetPropertyValue(value, ref selectedItem, nameof(SelectedItem)))
                    OnSelectedItemChanged();
            }
        }


        public bool ContainsCurrentFrame
        {
            get => FindCurrentFrame() != null;
            set
            {
                if (CanToggleFrame())
                {
                    if (value)
                        IncludeCurrentFrameAsync();
                    else
                        ExcludeCurrentFrame();
                }
            }
        }

        /// <summary>
        /// Add or remove frame from pattern collection depending on its current state.
        /// </summary>
        public ICommand ToggleCurrentFrameCommand => toggleCurrentFrameCommand;

        /// <summary>
        /// Returns an explanation of why frame cannot be toggled, or null if frame can and should be toggled
        /// </summary>
        public string ToggleFrameDisableReason
        {
            get
            {
                if (!playback.IsVideoOpen)
                    return R.CameraCalibration.ToggleFrame_NoVideoIsOpen;

                if (playback.IsPlayingForward || playback.IsPlayingBackward)
                    return R.CameraCalibration.ToggleFrame_CannotToggleDuringPlayback;

                return null;
            }
        }



        private bool CanToggleFrame() => ToggleFrameDisableReason == null;

        private void InvalidateToggleCommands()
        {
            OnPropertyChanged(nameof(ToggleFrameDisableReason));
            toggleCurrentFrameCommand.InvalidateCanExecute();
        }

        private async Task ToggleCurrentFrameAsync()
        {
            // Checked again, because the playback state may have changed since CanExecute was last
            // evaluated.
            if (CanToggleFrame())
            {
                var existingFrame = FindCurrentFrame();
                if (existingFrame == null)
                    await AddCurrentFrameAsync().ConfigureAwait(continueOnCapturedContext: false);
                else
                    RemoveFrame(existingFrame);
            }
        }

        private async void IncludeCurrentFrameAsync()
        {
            if (CanToggleFrame())
            {
                var existingFrame = FindCurrentFrame();
                if (existingFrame == null)
                    await AddCurrentFrameAsync().ConfigureAwait(continueOnCapturedContext: false);
                else
                    SelectedItem = existingFrame;
            }
        }

        private void ExcludeCurrentFrame()
        {
            if (!CanToggleFrame())
                return;

            var existingFrame = FindCurrentFrame();
            if (existingFrame != null)
                RemoveFrame(existingFrame);
        }

        private FrameViewModel FindCurrentFrame()
        {
            // With no player, frameIndex is null and no int index compares equal to it, so the
            // result is null. SingleOrDefault relies on frame indexes being unique, and the add
            // path keeps them so.
            var frameIndex = playback.Player?.FrameIndex;
            return items.SingleOrDefault(f => f.Index == frameIndex);
        }

        private Task AddCurrentFrameAsync()
        {
            var index = playback.Player.FrameIndex;
            var frame = new FrameViewModel(index, CreateFrameBitmap(index));
            int i = 0;
            // This finds the sorted insertion point. For example, with indexes 5, 20 and 40,
            // adding 30 stops at i = 2 and lands between 20 and 40.
            while (i < items.Count && items[i].Index < index)
                i++;

            items.Insert(i, frame);
            // Selecting the new frame goes through OnSelectedItemChanged, which seeks to the index
            // that is already current.
            SelectedItem = frame;
            OnPropertyChanged(nameof(ContainsCurrentFrame));
            // The detection task is returned so that the toggle command awaits it.
            return frame.DetectMarkersAsync();
        }

        private void RemoveFrame(FrameViewModel frame)
        {
            // The index is captured before removal, so playback can seek back to the frame that
            // was just removed.
            var index = playback.Player.FrameIndex;
            items.Remove(frame);
            playback.GoToFrame(index);
            OnPropertyChanged(nameof(ContainsCurrentFrame));
        }

        private BitmapSource CreateFrameBitmap(int frameIndex)
        {
            // If the factory is missing or returns null, a 1×1 stub bitmap is used instead.
            var bitmap = frameBitmapFactory?.Invoke(frameIndex) ?? CreateStubBitmap();
            if (bitmap.Format != PixelFormats.Bgr24)
            {
                // Every frame is handed on as Bgr24. The converted bitmap is frozen, which makes
                // it read-only and usable from other threads.
                bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, destinationPalette: null, alphaThreshold: 1);
                bitmap.Freeze();
            }

            return bitmap;
        }

        private BitmapSource CreateStubBitmap()
        {
            // The stride is 3 because one Bgr24 pixel takes 3 bytes.
            var bitmap = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgr24, null, new byte[3], 3);
            bitmap.Freeze();
            return bitmap;
        }

        private void Playback_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(PlaybackController.Player):
                    OnPlayerChanged();
                    break;

                case nameof(PlaybackController.IsPlayingForward):
                case nameof(PlaybackController.IsPlayingBackward):
                    InvalidateToggleCommands();
                    break;

                case nameof(PlaybackController.FrameIndex):
                    OnCurrentFrameChanged();
                    break;
            }
        }

        private void OnPlayerChanged()
        {
            // Frames chosen from the previous video no longer apply to the new player.
            items.Clear();
            InvalidateToggleCommands();
            OnCurrentFrameChanged();
        }

        private void OnCurrentFrameChanged()
        {
            ignoreSelectedItemChanged = true;
            // The flag stops this selection, driven by playback, from seeking playback again.
            SelectedItem = FindCurrentFrame();
            ignoreSelectedItemChanged = false;
            OnPropertyChanged(nameof(ContainsCurrentFrame));
        }

        private void OnSelectedItemChanged()
        {
            if (!ignoreSelectedItemChanged && SelectedItem != null)
            {
                playback.GoToFrame(SelectedItem.Index);
            }
        }
    }
}
