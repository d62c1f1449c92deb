/*
 * Base view model for the live and slave modes: derived classes set its status flags and host
 * names, and it lists the network adapters, tracks the chosen one and offers an exit command. The
 * constructor loads the adapters, picks a default from the value stored for the current user, and
 * builds the exit command, which is disabled while recording. Derived classes supply OnExit and
 * react to adapter changes.
 */
using cymeRo.Communication;
using zensaNix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace cymeRo.Recorder.ViewModel
{
	internal abstract class LiveAndSlaveModeViewModelBase : ViewModelBase
	{
		/// <summary>
		/// Starts true, so starting reads as blocked until a derived class clears it.
		/// </summary>
		private bool canNotStart = true;

		private bool canChangeNetworkAdapter = true;

		protected readonly DelegateCommand exitModeCommand;

		public ICommand ExitModeCommand => exitModeCommand;

		public bool CanNotStart {
			get {
				return canNotStart;
			}
			protected set {
				SetPropertyValue(value, ref canNotStart, nameof(CanNotStart));
			}
		}

		private bool isAdverising = default(bool);
		public bool IsAdvertising { get => isAdverising; protected set => SetPropertyValue(value, ref isAdverising, nameof(IsAdvertising)); }

		private bool isReady = default(bool);
		public bool IsReady { get => isReady; protected set => SetPropertyValue(value, ref isReady, nameof(IsReady)); }

		private bool isRecording = default(bool);
		public bool IsRecording
		{
			get => isRecording;
			protected set
			{
				// Only a real change re-queries the exit command, so its enabled state follows
				// CanExitMode as recording starts and stops.
				if (SetPropertyValue(value, ref isRecording, nameof(IsRecording)))
				{
					exitModeCommand.InvalidateCanExecute();
				}
			}
		}

		private bool lastConnectionLost = default(bool);
		public bool LastConnectionLost { get => lastConnectionLost; protected set => SetPropertyValue(value, ref lastConnectionLost, nameof(LastConnectionLost)); }

		private string localHostName = default(string);
		public string LocalHostName
		{
			get => localHostName;
			protected set
			{
				SetPropertyValue(value, ref localHostName, nameof(LocalHostName));
			}
		}

		private string remoteHostName = default(string);
		public string RemoteHostName
		{
			get => remoteHostName;
			protected set
			{
				SetPropertyValue(value, ref remoteHostName, nameof(RemoteHostName));
			}
		}

		protected NetworkAdapterInfo selectedNetworkAdapter;

		public NetworkAdapterInfo SelectedNetworkAdapter
		{
			get => selectedNetworkAdapter;
			set
			{
				// The hook runs only when SetPropertyValue reports a change; the constructor
				// writes the field directly, so no hook runs during construction.
				if (SetPropertyValue(value, ref selectedNetworkAdapter, nameof(SelectedNetworkAdapter)))
				{
					OnSelectedNetworkAdapterChanged();
				}
			}
		}

		protected readonly NetworkAdapterInfo[] availableNetworkAdapters;

		public IEnumerable<NetworkAdapterInfo> AvailableNetworkAdapters => availableNetworkAdapters;

		internal LiveAndSlaveModeViewModelBase()
		{
			availableNetworkAdapters = NetworkAdapterInfo.All;
			selectedNetworkAdapter = GetDefaultNetworkAdapter();
			exitModeCommand = new DelegateCommand(delegate
			{
				ExitMode();
			}, CanExitMode);
		}

		public event EventHandler Exited;

		/// <summary>
		/// Exited is raised only when OnExit returns true, so a derived class can refuse the exit.
		/// </summary>
		public void ExitMode(bool silentUI = false)
		{
			if (OnExit(silentUI))
			{
				Exited?.Invoke(this, EventArgs.Empty);
			}
		}

		protected virtual bool CanExitMode()
		{
			return !IsRecording;
		}

		protected abstract bool OnExit(bool silentUI);

		protected abstract void OnSelectedNetworkAdapterChanged();

		private const string REGISTRY_NETWORK_ADAPTER_ID = "NetworkAdapterId";

		/// <summary>
		/// Writes under the key GetDefaultNetworkAdapter reads back, and needs a selected adapter
		/// because its Id is read.
		/// </summary>
		protected void StoreLastUsedNetworkAdapter()
		{
			cytaRia.RegistryHelper.StoreValueForCurrentUser("NetworkAdapterId", SelectedNetworkAdapter.Id);
		}

		/// <summary>
		/// If the stored id matches the third adapter, that adapter is returned; a stale or missing
		/// id falls back to the first adapter, and an empty list gives null.
		/// </summary>
		protected NetworkAdapterInfo GetDefaultNetworkAdapter()
		{
			if (availableNetworkAdapters.Length == 0) {
				return null;
			}
			var storedId = cytaRia.RegistryHelper.RestoreStringValue("NetworkAdapterId", null);
			if (!string.IsNullOrEmpty(storedId))
			{
				var result = availableNetworkAdapters.FirstOrDefault(a => a.Id == storedId);
				if (result != null)
				{
					return result;
				}
			}
			return availableNetworkAdapters.First();
		}

		public bool CanChangeNetworkAdapter
		{
			get => canChangeNetworkAdapter;
			protected set
			{
				SetPropertyValue(value, ref canChangeNetworkAdapter, nameof(CanChangeNetworkAdapter));
			}
		}
	}
}
