/*
 * Lets this recorder either act as master over remote slave recorders or switch into slave mode
 * itself. Connected slaves are mirrored from the connection manager's change notifications into
 * wrapper view models, and their property changes feed one combined background flag. The three
 * commands depend on CanChangeStatus and on whether slaves are connected, and they are re-queried
 * whenever either of those changes. ConnectToSlavesAsync finds slaves by running a discovery view
 * model for a fixed wait, filters the results, then connects. At most one SlaveModeViewModel is
 * held at a time, and it is cleared when it raises Exited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using zalleLixDepthSensorCalibration;

using cytaRia;

using cymeRo.Communication;
using cymeRo.Communication.Distributed;
using cymeRo.ViewModel;

using zensaNix;

namespace cymeRo.Recorder.ViewModel
{
	internal class DistributedRecordingViewModel : ViewModelBase
	{
		readonly RecordingSession3 recorderManager;
		readonly BundleSourceController backgroundManager;
		readonly ILiveModeManager liveModeManager;

		readonly SlaveConnectionManager slavesManager;

		readonly DelegateCommand connectToSlavesCommand;
		readonly DelegateCommand disconnectFromSlavesCommand;

		SlaveModeViewModel? slaveMode;
		readonly DelegateCommand enterSlaveModeCommand;

		bool canChangeStatus;

		/// <summary>
		/// Starts empty so the setter's unsubscribe loop and IsConnectedToSlaves work before the
		/// first change event arrives.
		/// </summary>
		IReadOnlyCollection<SlaveClientViewModel> connectedSlaves = Array.Empty<SlaveClientViewModel>();

		/// <summary>
		/// Starts true, which matches what the Any check yields for an empty slave list.
		/// </summary>
		bool isBackgroundEvaluatedOnAllSlaves = true;

		public DistributedRecordingViewModel(RecordingSession3 recorderManager, BundleSourceController backgroundManager,
			SlaveConnectionManager slavesManager, ILiveModeManager liveModeManager)
		{
			this.recorderManager = recorderManager;
			this.backgroundManager = backgroundManager;
			this.slavesManager = slavesManager;
			this.liveModeManager = liveModeManager;

			// ConnectedSlaves is only replaced through this handler, so the manager's events are
			// the single source of the slave list.
			slavesManager.AddSlavesChangedHandler(slavesManager_ConnectedSlavesChanged);

			this.connectToSlavesCommand = new DelegateCommand(ConnectToSlaves, CanConnectToSlaves);
			this.disconnectFromSlavesCommand = new DelegateCommand(DisconnectFromSlaves, CanDisconnectFromSlaves);

			this.enterSlaveModeCommand = new DelegateCommand(() => EnterSlaveMode(), CanEnterSlaveMode);
		}

		public IChronometer MasterChronometer => slavesManager.GetChronometer();

		public IReadOnlyCollection<SlaveClientViewModel> ConnectedSlaves
		{
			get => connectedSlaves;
			private set
			{
				// Handlers are detached from the old wrappers before the swap and attached to the
				// current ones after it, so discarded wrappers stop triggering recomputation and
				// handler counts stay balanced even when the value is unchanged.
				foreach (var item in this.connectedSlaves)
					item.PropertyChanged -= SlaveClient_PropertyChanged;

				// OrderedSlaveClients is derived from this list, so its change notification is
				// raised too.
				bool changed = SetPropertyValue(value, ref connectedSlaves, nameof(ConnectedSlaves), nameof(OrderedSlaveClients));

				foreach (var item in this.connectedSlaves)
					item.PropertyChanged += SlaveClient_PropertyChanged;

				if (changed)
				{
					UpdateIsBackgroundEvaluatedOnAllSlaves();

					connectToSlavesCommand.InvalidateCanExecute();
					disconnectFromSlavesCommand.InvalidateCanExecute();
					enterSlaveModeCommand.InvalidateCanExecute();
				}
			}
		}

		public SlaveConnection[] OrderedSlaveClients
		{
			// Recomputed on every read and sorted by the DescribeSlave text.
			get { return ConnectedSlaves.Select(s => s.SlaveClient).OrderBy(sc => sc.DescribeSlave()).ToArray(); }
		}

		public bool IsConnectedToSlaves => ConnectedSlaves.Count > 0;

		public ICommand ConnectToSlavesCommand => connectToSlavesCommand;

		void ConnectToSlaves()
		{
			var adapterInfos = NetworkAdapterInfo.All;

			if (adapterInfos.Length == 0)
			{
				ServiceLocator.GetService<IDialogService>()?.MoveFile(LocalizedStrings3.LocalizedText073(), LocalizedStrings3.LocalizedText062());
				return;
			}

			// The first video mode of the source bundle is passed to the discovery view model for
			// display.
			var modeForDisplay = recorderManager.GetSourceBundle().VideoMode.First();

			var viewModel = new SlaveRecordersViewModel(slavesManager,
				modeForDisplay,
				recorderManager.GetSourceBundle().VideoOrientation.IsPortrait());

			if (!viewModel.Init(adapterInfos))
			{
				ServiceLocator.GetService<IDialogService>()?.MoveFile(LocalizedStrings3.LocalizedText073(), Locale.KinectNotFound);
				return;
			}

			ViewModelHelper.OpenView(viewModel, true);
		}

		bool CanConnectToSlaves()
		{
			return CanChangeStatus && !IsConnectedToSlaves;
		}

		/// <summary>
		/// Fails with an ApplicationException carrying a localized message if slaves are already
		/// connected, if slave mode is active, or if status changes are currently blocked.
		/// </summary>
		public async Task ConnectToSlavesAsync(TimeSpan timeout, IEnumerable<Guid>? selectedIds = null,
			IEnumerable<string>? selectedHosts = null)
		{
			if (IsConnectedToSlaves)
				throw new ApplicationException(Locale.AlreadyConnectedToSlaves);

			if (SlaveMode != null)
				throw new ApplicationException(Locale.CannotConnectInSlaveMode);

			if (!CanChangeStatus)
				throw new ApplicationException(Locale.MustSolveProblems);

			if (selectedIds == null)
				selectedIds = Enumerable.Empty<Guid>();

			if (selectedHosts == null)
				selectedHosts = Enumerable.Empty<string>();

			var slaves = await DiscoverSlavesAsync(timeout);

			// When neither ids nor hosts are given, every discovered slave is kept and the
			// compatibility check below is not applied.
			if (selectedIds.Any() || selectedHosts.Any())
			{
				// Every requested id must have been discovered. For example, requesting ids A and
				// B when only A answered throws with B listed.
				var missingSelectedIds = selectedIds.Where(id => !slaves.Select(s => s.Info.AdvertisingId).Contains(id)).ToList();
				if (missingSelectedIds.Any())
					throw new ApplicationException(
						String.Format(Locale.CouldNotFindSlavesWithFollowingIds, String.Join(", ", missingSelectedIds)));

				// Host names are compared case-insensitively with the invariant culture.
				var missingSelectedHosts = selectedHosts.Where(h => !slaves.Select(s => s.Info.HostName).Contains(h, StringComparer.InvariantCultureIgnoreCase)).ToList();
				if (missingSelectedHosts.Any())
					throw new ApplicationException(
						String.Format(Locale.CouldNotFindSlavesWithFollowingDesignations, String.Join(", ", missingSelectedHosts)));

				// A slave is kept if it matches either a requested id or a requested host.
				slaves = slaves.Where(s => selectedIds.Contains(s.Info.AdvertisingId) ||
					selectedHosts.Contains(s.Info.HostName, StringComparer.InvariantCultureIgnoreCase)).ToList();

				var incompatibleSlaves = slaves.Where(s => !s.Compatibility.IsCompatible).ToList();
				if (incompatibleSlaves.Any())
					throw new ApplicationException(
						String.Format(Locale.CannotConnectToIncompatibleSlaves,
						String.Join(Environment.NewLine, incompatibleSlaves),
						Environment.NewLine));
			}

			// Reached with an empty list when discovery found nothing.
			if (!slaves.Any())
				throw new ApplicationException(Locale.NoSlavesSelected);

			// ApplicationExceptions pass through unchanged. Any other exception is unwrapped one
			// level and its message is wrapped in a localized ApplicationException.
			try
			{
				slavesManager.Connect(slaves.Select(s => s.Info));
			}
			catch (ApplicationException)
			{
				throw;
			}
			catch (Exception ex)
			{
				var inner = ex.UnwrapOne();
				throw new ApplicationException(String.Format(Locale.CannotConnectToSlavesWithReason, inner.Message));
			}
		}

		public async Task<SlaveInfo[]> DiscoverCompatibleSlavesAsync(TimeSpan timeout)
		{
			var slaves = await DiscoverSlavesAsync(timeout);
			return slaves.Where(s => s.Compatibility.IsCompatible).Select(s => s.Info).ToArray();
		}

		async Task<IReadOnlyList<SlaveRecordersViewModel.SlaveRecorderViewModel>> DiscoverSlavesAsync(TimeSpan timeout)
		{
			// A zero timeout is allowed: the delay completes at once and the list is read right
			// after Init.
			if (timeout < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout), Locale.CannotBeNegative);

			var adapterInfos = NetworkAdapterInfo.All;
			if (adapterInfos.Length == 0)
				throw new ApplicationException(LocalizedStrings3.LocalizedText062());

			var viewModeForDisplay = recorderManager.GetSourceBundle().VideoMode.First();

			// The discovery view model is disposed when the method returns, after SlaveList has
			// been read.
			using var viewModel = new SlaveRecordersViewModel(slavesManager, viewModeForDisplay,
				recorderManager.GetSourceBundle().VideoOrientation.IsPortrait());

			if (!viewModel.Init(adapterInfos))
				throw new ApplicationException(Locale.KinectNotFound);

			// Discovery runs for the whole timeout, and the list is collected only once it has
			// elapsed.
			await Task.Delay(timeout);

			return viewModel.SlaveList;
		}

		public ICommand DisconnectFromSlavesCommand => disconnectFromSlavesCommand;

		public void DisconnectFromSlaves()
		{
			slavesManager.DisconnectAll();
		}

		public bool CanDisconnectFromSlaves()
		{
			return CanChangeStatus && IsConnectedToSlaves;
		}

		public bool IsBackgroundEvaluatedOnAllSlaves
		{
			get => isBackgroundEvaluatedOnAllSlaves;
			private set => SetPropertyValue(value, ref isBackgroundEvaluatedOnAllSlaves, nameof(IsBackgroundEvaluatedOnAllSlaves));
		}
		void UpdateIsBackgroundEvaluatedOnAllSlaves()
		{
			// True when no connected slave reports BackgroundNotEvaluated, so an empty list also
			// yields true.
			IsBackgroundEvaluatedOnAllSlaves = !ConnectedSlaves.Any(s => s.BackgroundNotEvaluated);
		}

		void slavesManager_ConnectedSlavesChanged(object? sender, EventArgs e)
		{
			// The old wrappers are disposed before new ones are built from the manager's current
			// list.
			ApplicationHelpers.DisposeAll(ConnectedSlaves);

			ConnectedSlaves = slavesManager.ConnectedSlaves
				.Select(sc => new SlaveClientViewModel(sc, recorderManager.GetSourceBundle().VideoMode.FramesPerSecond)).ToArray();
		}

		void SlaveClient_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(SlaveClientViewModel.BackgroundNotEvaluated))
			{
				UpdateIsBackgroundEvaluatedOnAllSlaves();
			}
		}

		public SlaveModeViewModel? SlaveMode
		{
			get => slaveMode;
			private set => SetPropertyValue(value, ref slaveMode, nameof(SlaveMode));
		}

		public ICommand EnterSlaveModeCommand => enterSlaveModeCommand;

		public bool EnterSlaveMode()
		{
			// Any active slave mode is exited first, so a new one never coexists with an old one.
			SlaveMode?.ExitMode(true);

			var slaveMode = new SlaveModeViewModel(recorderManager, backgroundManager, liveModeManager);
			// Any result other than false from StartAdvertising counts as success. On failure the
			// new instance is exited and never stored.
			if (slaveMode.StartAdvertising() != false)
			{
				SlaveMode = slaveMode;
				// The handler is attached after assignment so that SlaveMode_Exited can detach it
				// through the property and then clear it.
				SlaveMode.Exited += SlaveMode_Exited;
			}
			else
			{
				slaveMode.ExitMode(true);
			}

			// The result reflects the SlaveMode property, not the local instance.
			return SlaveMode != null;
		}

		bool CanEnterSlaveMode()
		{
			return CanChangeStatus && !IsConnectedToSlaves;
		}

		void SlaveMode_Exited(object? sender, EventArgs e)
		{
			// Relies on SlaveMode still holding the instance that raised the event.
			SlaveMode!.Exited -= SlaveMode_Exited;
			SlaveMode = null;
		}

		public bool CanChangeStatus
		{
			get => canChangeStatus;
			set => SetPropertyValue(value, ref canChangeStatus, nameof(CanChangeStatus));
		}

		protected override void OnPropertyChanged(string? propertyName)
		{
			base.OnPropertyChanged(propertyName);

			// The setter of CanChangeStatus only raises a notification, so the commands are
			// re-queried here. The ConnectedSlaves setter re-queries them for the other input.
			if (propertyName == nameof(CanChangeStatus))
			{
				connectToSlavesCommand.InvalidateCanExecute();
				disconnectFromSlavesCommand.InvalidateCanExecute();
				enterSlaveModeCommand.InvalidateCanExecute();
			}
		}
	}
}
