/*
 * Builds and tracks the player's grid of screens from a set of device channels, and keeps their
 * selection and full-screen state consistent. RecreateScreens groups video-type channels into one
 * video screen per product id, adds one gyro screen per DeviceInfo3 channel, and stores each
 * screen's view model in its Tag. The manager subscribes to every view model's PropertyChanged and
 * next/previous events, so selection changes raise SelectionChanged and full-screen changes pass
 * through one handler. That handler keeps at most one screen full screen and moves the shared
 * playback controller to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using cymeRo.ViewModel;
using zensaNix;
using zensaNix.ValueConverters;
using zensaNix.VideoPanel;


namespace cymeRo.Player.ViewModel
{
	class ScreenManager : ViewModelBase
	{
		/// <summary>
		/// Handed only to the screen that is currently full screen, and taken back when it leaves.
		/// </summary>
		private readonly PlaybackController playbackController;
		/// <summary>
		/// Starts as an empty array so ScreenViewModels and the counts work before the first
		/// RecreateScreens call.
		/// </summary>
		private VideoPanelScreen[] screens = new VideoPanelScreen[0];
		private int screensInRow;
		private readonly DelegateCommand selectAllCommand;
		private readonly DelegateCommand unselectAllCommand;
		private readonly DelegateCommand invertSelectionCommand;

		public ScreenManager(PlaybackController playbackController)
		{
			this.playbackController = playbackController;
			this.selectAllCommand = new DelegateCommand(this.SelectAll);
			this.unselectAllCommand = new DelegateCommand(this.UnselectAll);
			this.invertSelectionCommand = new DelegateCommand(this.InvertSelection);
		}

		public void RecreateScreens(IEnumerable<IDeviceInfo2> channels)
		{
			// release old screens
			foreach (var vm in this.ScreenViewModels)
			{
				// Handlers are detached before disposal so the old view models can no longer call
				// back into this manager.
				vm.PropertyChanged -= this.screenViewModel_PropertyChanged;
				vm.NextScreenCommandExecuted -= this.screenViewModel_NextScreenCommandExecuted;
				vm.PreviousScreenCommandExecuted -= this.screenViewModel_PreviousScreenCommandExecuted;
            }
			foreach (var screen in this.Screens)
			{
				screen.Dispose();
			}

            // create new screens
            if (channels != null)
			{
				var colorChannels = channels.OfType<KinectSkeletonSource>();
				var depthChannels = channels.OfType<DeviceSource>();

				if (colorChannels.Any() && depthChannels.Any())
				{
					// When the largest product id among colorChannels is higher than the largest
					// among depthChannels, every colorChannels entry is dropped before grouping.
					if (colorChannels.Max(ch => ch.GetProductId()) > depthChannels.Max(ch => ch.GetProductId()))
					{
						channels = channels.Except(colorChannels);
					}
				}

				// The source is sorted by vendor id before grouping, so groups come out in the
				// order of their first member's vendor id; each product id group becomes one video
				// screen.
				var rgbScreens = from c in channels
								 where c is DeviceSource || c is KinectSkeletonSource
								 orderby c.GetVendorId()
								 group c by c.GetProductId();

				var gyroScreens = from gc in channels.OfType<DeviceInfo3>()
								  orderby gc.GetProductId()
								  select gc;

				// Video screens always come before gyro screens, and gyro screens are ordered by
				// product id.
				this.Screens = rgbScreens.Select(CreateVideoScreen)
										 .Concat(gyroScreens.Select(CreateGyroScreen))
										 .ToArray();

				foreach (var screenViewModel in this.ScreenViewModels)
				{
					// Scrolling is enabled only when there are at least two screens; this is set
					// only when channels is non-null.
					screenViewModel.CanScrollScreens = this.ScreensCount > 1;
				}
			}
			else
			{
				this.Screens = new VideoPanelScreen[0];
			}

			this.ScreensInRow = ApplicationHelpers.GetLevelSize(this.Screens.Count());

			// Raised because the old screens, and any selection on them, were replaced.
			this.RaiseEvent(this.SelectionChanged);
        }

		private VideoPanelScreen CreateVideoScreen(IGrouping<int, IDeviceInfo2> channelGroup)
		{
			var depthChannels = channelGroup.OfType<DeviceSource>();

			// Prefers the model name of a channel that has AGV settings, then falls back to the
			// first DeviceSource; First throws if the group holds no DeviceSource.
			var deviceModel = depthChannels.FirstOrDefault(c => c.HasAgvSettings())?.DeviceModel
							  ?? depthChannels.First().DeviceModel;

			// Blank model names become "Sensor", and the number is the key plus one, e.g. key 2
			// gives "Sensor #3".
			var screenName = string.Format("{0} #{1}",
										   string.IsNullOrWhiteSpace(deviceModel) ? "Sensor" : deviceModel,
										   channelGroup.Key + 1);

			var screen = OpenVideoWorkflow.CreateVideoScreen(channelGroup, screenName);

			// A primary channel name is passed only when the group contains a channel with AGV
			// settings.
			var primaryChannelName = depthChannels.Any(c => c.HasAgvSettings()) 
				? screen.PrimaryChannel.Name 
				: null;

			var screenViewModel = new VideoScreenViewModel(
									screen, 
									primaryChannelName, 
									channelGroup.ToArray());

			screenViewModel.PropertyChanged += this.screenViewModel_PropertyChanged;
			screenViewModel.NextScreenCommandExecuted += this.screenViewModel_NextScreenCommandExecuted;
			screenViewModel.PreviousScreenCommandExecuted += this.screenViewModel_PreviousScreenCommandExecuted;

			// ScreenViewModels casts every Tag back to IPlayerScreenViewModel, so each screen must
			// carry its view model here.
			screen.Tag = screenViewModel;

			return screen;
		}

		private VideoPanelScreen CreateGyroScreen(DeviceInfo3 channel)
		{
			var screen = new VideoPanelScreen
			{
				Name =
					string.Format("{0} #{1}",
								  string.IsNullOrWhiteSpace(channel.DeviceModel)
									  ? "Gyroscope"
									  : channel.DeviceModel,
								  channel.GetProductId() + 1),

				PrimaryChannel = ChannelFactory2.CreateDataChannel(channel)
			};

			var screenViewModel = new GyroScreenViewModel(screen, channel);

			screenViewModel.PropertyChanged += this.screenViewModel_PropertyChanged;
			screenViewModel.NextScreenCommandExecuted += this.screenViewModel_NextScreenCommandExecuted;
			screenViewModel.PreviousScreenCommandExecuted += this.screenViewModel_PreviousScreenCommandExecuted;

			screen.Tag = screenViewModel;

			return screen;
		}

		private void screenViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
            var screenViewModel = (IPlayerScreenViewModel)sender;
            
            // Only IsSelected reaches the SelectionChanged raise below; IsFullScreen is routed to
            // its handler and all other properties are ignored.
            switch (e.PropertyName)
			{
				case nameof(IPlayerScreenViewModel.IsSelected):
					break;

				case nameof(IPlayerScreenViewModel.IsFullScreen):
					this.screenViewModel_IsFullScreenChanged(screenViewModel);
					return;
				default:
					return;
			}

			this.RaiseEvent(this.SelectionChanged);
		}

        public IReadOnlyList<VideoPanelScreen> Screens
		{
			get { return this.screens; }
			private set
			{
                // Stores a fresh array from ToArray and also notifies the count and layout
                // properties that derive from the screens.
                this.SetPropertyValue(value.ToArray(), ref this.screens, 
					nameof(this.Screens), 
					nameof(this.ScreensCount), 
					nameof(this.AvailableVideoLayouts), 
					nameof(this.SelectedVideoLayout));
			}
		}

		private int GetScreenIndex(VideoPanelScreen screen)
		{
			// Returns -1 when the screen is not in the current array.
			return Array.IndexOf(this.screens, screen);
		}

		public int ScreensCount => this.Screens.Count;

		private IEnumerable<IPlayerScreenViewModel> ScreenViewModels => this.Screens.Select(vs => vs.Tag).Cast<IPlayerScreenViewModel>();

		private IEnumerable<VideoScreenViewModel> VideoScreenViewModels => this.ScreenViewModels.OfType<VideoScreenViewModel>();

		public int GetColorChannelsTotalCount()
		{
			return this.GetChannelsTotalCount(false);
		}

		public int GetDepthChannelsTotalCount()
		{
			return this.GetChannelsTotalCount(true);
		}

		private int GetChannelsTotalCount(bool isDepth)
		{
			// Depth means HasAgvSettings is true and color means it is false; channels that are
			// not DeviceSource are not counted.
			return this.ScreenViewModels
					   .OfType<VideoScreenViewModel>()		// NOTE: gyro screen doesn't provide channels
					   .Sum(vsvm => vsvm.Channels.OfType<DeviceSource>().Count(ch => ch.HasAgvSettings() == isDepth));
		}

		public int ScreensInRow
		{
			get { return this.screensInRow; }
			set { this.SetPropertyValue(value, ref this.screensInRow, "ScreensInRow"); }
		}

		public IEnumerable<KeyValuePair<VideoScreenLayout, string>> AvailableVideoLayouts
		{
			get
			{
				// Starts from every enum value and intersects it with each video screen's layouts;
				// with no video screens, all values stay available.
				var availableLayouts = Enum.GetValues(typeof(VideoScreenLayout)).Cast<VideoScreenLayout>();
				foreach (var screen in this.VideoScreenViewModels)
				{
					availableLayouts = availableLayouts.Intersect(screen.AvailableLayouts);
				}

				return availableLayouts.ConvertValues();
			}
		}

		public VideoScreenLayout? SelectedVideoLayout
		{
			// Reports the first video screen's layout, or null when there are no video screens.
			get { return this.VideoScreenViewModels.Select(screen => (VideoScreenLayout?)screen.Layout).FirstOrDefault(); }
			set
			{
				if (value.HasValue)
				{
					bool changeHappend = false;
					foreach (var screen in this.VideoScreenViewModels)
					{
						// Only screens with a different layout are changed, so the property
						// notifies at most once, and only if something changed.
						if (screen.Layout == value) continue;

						screen.Layout = value.Value;
						changeHappend = true;
					}

					if (changeHappend)
					{
						this.OnPropertyChanged(nameof(this.SelectedVideoLayout));
					}
				}
			}
		}

		public int FullScreenIndex
		{
			get
			{
				// Returns -1 when no screen is full screen.
				var fullScreenVM = this.ScreenViewModels.Where(vm => vm.IsFullScreen).FirstOrDefault();
				if (fullScreenVM == null) return -1;

				return this.GetScreenIndex(fullScreenVM.Screen);
			}
		}

		public void ExitFullScreen()
		{
			foreach (var screenViewModel in this.ScreenViewModels)
			{
				screenViewModel.IsFullScreen = false;
			}
		}

		private void screenViewModel_IsFullScreenChanged(IPlayerScreenViewModel screenViewModel)
		{
			if (screenViewModel.IsFullScreen)
			{
				// Clearing the others keeps at most one screen full screen. When they report the
				// change back, they take the else branch, but FullScreenIndex is already
				// non-negative there, so only this branch notifies.
				foreach (var vm in this.ScreenViewModels.Where(s => s != screenViewModel))
				{
					vm.IsFullScreen = false;
				}

				screenViewModel.PlaybackController = this.playbackController;

				this.OnPropertyChanged("FullScreenIndex");
			}
			else
			{
				screenViewModel.PlaybackController = null;
				// Notifies only when no screen remains full screen, which avoids a second
				// notification when full screen moves from one screen to another.
				if (this.FullScreenIndex < 0)
				{
					this.OnPropertyChanged("FullScreenIndex");
				}
			}
		}

		private void screenViewModel_NextScreenCommandExecuted(object sender, EventArgs e)
		{
			var screenViewModel = (IPlayerScreenViewModel)sender;

			// Wraps around, e.g. with 4 screens index 3 goes to (3+1)%4 = 0. Setting the target
			// full screen clears the sender through the full-screen handler.
			var index = (this.GetScreenIndex(screenViewModel.Screen) + 1) % this.ScreensCount;
			this.ScreenViewModels.ElementAt(index).IsFullScreen = true;
		}

		private void screenViewModel_PreviousScreenCommandExecuted(object sender, EventArgs e)
		{
			var screenViewModel = (IPlayerScreenViewModel)sender;

			// Adding ScreensCount keeps the value non-negative, e.g. index 0 of 4 gives (0-1+4)%4
			// = 3.
			var index = (this.GetScreenIndex(screenViewModel.Screen) - 1 + this.ScreensCount) % this.ScreensCount;
			this.ScreenViewModels.ElementAt(index).IsFullScreen = true;
		}

		public void SetEditableForScreens(bool editable)
		{
			foreach (var screenViewModel in this.ScreenViewModels)
			{
				screenViewModel.IsEditable = editable;
			}
		}

		public ICommand SelectAllCommand => this.selectAllCommand;

		public ICommand UnselectAllCommand => this.unselectAllCommand;

		public ICommand InvertSelectionCommand => this.invertSelectionCommand;

		public event EventHandler SelectionChanged;

		private IEnumerable<IPlayerScreenViewModel> SelectedScreenViewModels
		{
			get
			{
				return this.ScreenViewModels.Where(screen => screen.IsSelected);
			}
		}

		public IEnumerable<DeviceSource> GetSelectedColorChannels()
		{
			return
				this.SelectedScreenViewModels
					.OfType<VideoScreenViewModel>()
					.SelectMany(s => s.Channels.OfType<DeviceSource>(), (s, c) => new { Screen = s, Channel = c })
					.Where(a => a.Channel.HasAgvSettings() == false)
					.Select(a => a.Channel);
		}

		public IEnumerable<DeviceSource> GetSelectedDepthChannels()
		{
			return
				this.SelectedScreenViewModels
					.OfType<VideoScreenViewModel>()
					.SelectMany(s => s.Channels.OfType<DeviceSource>(), (s, c) => new { Screen = s, Channel = c })
					.Where(a => a.Channel.HasAgvSettings())
					.Select(a => a.Channel);
		}

		public IEnumerable<IDeviceInfo2> GetSelectedChannels()
		{
			var selectedVideoChannels = this.SelectedScreenViewModels
											.OfType<VideoScreenViewModel>()
											.SelectMany(s => s.Channels, (s, c) => c);

			var selectedGyroChannels = this.SelectedScreenViewModels
										   .OfType<GyroScreenViewModel>()
										   .Select(s => s.Channel);

			// Channels from video screens come first, then one channel per selected gyro screen.
			return selectedVideoChannels.Cast<IDeviceInfo2>().Concat(selectedGyroChannels);
		}

		public bool AreOnlyColorScreensSelected()
		{
			// Returns true only when every selected screen is a video screen with at least one
			// channel that is not a DeviceSource with AGV settings. Gyro screens, or video screens
			// with no channels, make it false, and an empty selection gives true.
			return this.SelectedScreenViewModels.Select(screen => new { Screen = screen, VideoScreen = screen as VideoScreenViewModel })
				.Where(a => a.VideoScreen?.Channels.All(c => (c as DeviceSource)?.HasAgvSettings() == true) != false)
				.Select(a => a.Screen)
				.Any() == false;
			}

		public bool AreOnlyDepthScreensSelected()
		{
			// Mirror of the color check: a selected gyro screen, or a video screen whose channels
			// are all DeviceSource without AGV settings, makes it false. An empty selection
			// returns true.
			return this.SelectedScreenViewModels.Select(screen => new { Screen = screen, VideoScreen = screen as VideoScreenViewModel })
				.Where(a => a.VideoScreen?.Channels.All(c => (c as DeviceSource)?.HasAgvSettings() == false) != false)
				.Select(a => a.Screen)
				.Any() == false;
		}

		private void SelectAll()
		{
			// Each change goes through the view model's setter; if that raises PropertyChanged,
			// SelectionChanged fires once per changed screen.
			foreach (var screenViewModel in this.ScreenViewModels)
			{
				screenViewModel.IsSelected = true;
			}
		}

		private void UnselectAll()
		{
			foreach (var screenViewModel in this.ScreenViewModels)
			{
				screenViewModel.IsSelected = false;
			}
		}

		private void InvertSelection()
		{
			foreach (var screenViewModel in this.ScreenViewModels)
			{
				// Flips each screen on its own, so a screen that was selected becomes unselected
				// and one that was unselected becomes selected.
				screenViewModel.IsSelected = !screenViewModel.IsSelected;
			}
		}
	}
}
