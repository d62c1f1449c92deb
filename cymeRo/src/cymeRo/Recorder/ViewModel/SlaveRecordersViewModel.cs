/*
 * Backs a dialog that lists slave recorders found on the network, lets the user pick some and
 * connects the picked ones through the shared SlaveConnectionManager. Init must be called first to
 * create the discovery monitor; each change it reports is moved onto the UI dispatcher, where the
 * list is rebuilt with default selections taken from a compatibility check against this recorder's
 * version, video mode and orientation. Selection changes on the rows bubble up as
 * HasAnySlaveSelected, which enables or disables the OK command. Dispose detaches from discovery
 * and stops it.
 */
namespace cymeRo.Recorder.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Input;
    using cytaRia;
    using cymeRo.Base.VideoSource;
    using cymeRo.Communication;
    using cymeRo.Communication.Distributed;
    using cymeRo.ViewModel;
    using zensaNix;

    internal sealed class SlaveRecordersViewModel : ViewModelBase, IDisposable
    {
        private const string MESSAGE_BOX_CAPTION = "Slave Selection";

        private readonly Version appVersion;

        private readonly VideoMode videoMode;

        private readonly bool isPortrait;

        private readonly SlaveConnectionManager slavesManager;

        private DiscoveryMonitor<SlaveInfo> slaveDiscoverer;

        /// <summary>
        /// Starts as an empty array rather than null, so IsSlaveListEmpty and HasAnySlaveSelected
        /// can be evaluated before the first discovery result arrives.
        /// </summary>
        private IReadOnlyList<SlaveRecorderViewModel> slaveList = new SlaveRecorderViewModel[0];

        private bool success;

        private readonly DelegateCommand okCommand;

        private readonly DelegateCommand closeCommand;

        public SlaveRecordersViewModel(SlaveConnectionManager slavesManager, VideoMode videoMode, bool isPortrait)
        {
            appVersion = ServiceLocator.GetRequiredService<IAppInfo>().GetVersion();
            this.slavesManager = slavesManager;
            this.videoMode = videoMode;
            this.isPortrait = isPortrait;

            // OK can only run while at least one row is selected; the OnPropertyChanged override
            // refreshes this whenever HasAnySlaveSelected is raised.
            okCommand = new DelegateCommand(ApplySelectedList, () => HasAnySlaveSelected);
            closeCommand = new DelegateCommand(() => ViewModelHelper.CloseView(this), null);
        }
        private static readonly TraceWriter trace = new TraceWriter(typeof(SlaveRecordersViewModel));

        /// <summary>
        /// Subscribes before calling Update, so a change raised during the first update still
        /// reaches the list; the result of that first update is returned to the caller.
        /// </summary>
        public bool Init(NetworkAdapterInfo[] networkAdapters)
        {
            slaveDiscoverer = SlaveFactory.CreateSlaveCollection(networkAdapters, null);
            slaveDiscoverer.AddChangedHandler(slaveDiscoverer_HostsChanged);

            return slaveDiscoverer.Update(null);
        }

        /// <summary>
        /// Unsubscribes before disposing, and sets the field to null so a dispatcher callback still
        /// queued afterwards builds an empty list instead of touching the disposed monitor.
        /// </summary>
        public void Dispose()
        {
            if (slaveDiscoverer != null)
            {
                slaveDiscoverer.RemoveChangedHandler(slaveDiscoverer_HostsChanged);
                slaveDiscoverer.Dispose();
                slaveDiscoverer = null;
            }
        }

        internal bool Success
        {
            get
            {
                return success;
            }
            private set
            {
                success = value;
            }
        }

        public IReadOnlyList<SlaveRecorderViewModel> SlaveList
        {
            get
            {
                return slaveList;
            }
            private set
            {
                // The two derived properties depend on the list, so they are announced together
                // with it; announcing HasAnySlaveSelected also refreshes the OK command.
                SetPropertyValue(value, ref slaveList, "SlaveList", "IsSlaveListEmpty", "HasAnySlaveSelected");
            }
        }

        public bool IsSlaveListEmpty
        {
            get
            {
                return !SlaveList.Any();
            }
        }

        public bool HasAnySlaveSelected
        {
            get
            {
                return SlaveList.Any(i => i.IsSelected);
            }
        }

        public ICommand OkCommand
        {
            get
            {
                return okCommand;
            }
        }

        private void ApplySelectedList()
        {
            // Guards against the command being executed without its can-execute check.
            if (HasAnySlaveSelected == false)
                return;

            var messageBox = ServiceLocator.GetService<IDialogService>();

            var slaves = SlaveList.Where(vm => vm.IsSelected).Select(vm => vm.Info).ToArray();
            Success = false;
            bool retry = false;
            // Repeats the connect attempt only while it fails and the dialog result is true; if
            // the user declines, Success stays false and the view stays open.
            do
            {
                try
                {
                    slavesManager.Connect(slaves);
                    Success = true;
                }
                catch (Exception ex)
                {
                    retry = messageBox.FileEquals(MESSAGE_BOX_CAPTION,
                            @"Could not open Slave connection." + Environment.NewLine + ex.Message + Environment.NewLine + @"Retry connecting?");
                }
            }
            while (Success == false && retry == true);

            if(Success)
                ViewModelHelper.CloseView(this);
        }

        void slaveDiscoverer_HostsChanged(object sender, EventArgs e)
        {
            // The change event can be raised off the UI thread, so rebuilding the bound list is
            // queued asynchronously on the dispatcher.
            var dispatcher = ServiceLocator.GetRequiredService<IAppHost>().GetDispatcher();
            dispatcher.BeginInvoke(new Action(() =>
            {
                var hosts = (slaveDiscoverer != null) ? slaveDiscoverer.GetPeers() : new SlaveInfo[0];
                UpdateSlaveList(hosts);
            }));
        }

        private void UpdateSlaveList(SlaveInfo[] slaves)
        {
            // Only explicitly deselected hosts are remembered, so after a rebuild every other
            // host, including newly found ones, is offered for selection again. For example, with
            // A selected and B deselected, a new result of A, B, C selects A and C and leaves B
            // unselected if all three are compatible. Matching depends on how SlaveInfo compares
            // for Contains.
            var notSelectedSlaves = (SlaveList ?? new SlaveRecorderViewModel[0])
                .Where(svm => svm.IsSelected == false)
                .Select(svm => svm.Info).ToArray();

            // Rows are sorted by host name so the order stays stable between discovery updates.
            SlaveList = slaves
                .Select(s => CreateSlaveViewModel(s, notSelectedSlaves.Contains(s) == false))
                .OrderBy(vm => vm.Info.HostName)
                .ToArray();
        }

        private SlaveRecorderViewModel CreateSlaveViewModel(SlaveInfo info, bool trySelect)
        {
            var comp = SlaveCompatibility.Check(appVersion, videoMode, isPortrait, info);
            // A row is preselected only if it is also compatible, so incompatible slaves always
            // start unselected.
            var slaveViewModel = new SlaveRecorderViewModel(info, comp) { IsSelected = trySelect && comp.IsCompatible };
            slaveViewModel.PropertyChanged += SlaveRecorderViewModel_PropertyChanged;
            return slaveViewModel;
        }

        public ICommand CloseCommand
        {
            get
            {
                return closeCommand;
            }
        }

        /// <summary>
        /// Hooks the raised HasAnySlaveSelected name, both from the list setter and from child
        /// rows, to refresh the OK button's enabled state.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == "HasAnySlaveSelected")
            {
                okCommand.InvalidateCanExecute();
            }
        }

        /// <summary>
        /// Turns a row's selection change into a change of the parent's aggregate property.
        /// </summary>
        private void SlaveRecorderViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                OnPropertyChanged("HasAnySlaveSelected");
            }
        }

        /// <summary>
        /// One row in the list, exposing display text for a discovered slave together with the
        /// compatibility result that decides its default selection.
        /// </summary>
        internal sealed class SlaveRecorderViewModel : ViewModelBase
        {
            private bool isSelected;

            private readonly SlaveInfo info;

            private readonly SlaveCompatibility compatibility;

            public SlaveRecorderViewModel(SlaveInfo info, SlaveCompatibility compatibility)
            {
                this.info = info;
                this.compatibility = compatibility;
            }

            public string Name
            {
                get
                {
                    // Shows a placeholder so a slave without a host name still has visible text.
                    if (string.IsNullOrEmpty(info.HostName))
                        return @"<empty>";
                    return info.HostName;
                }
            }

            public string IPAddress
            {
                get
                {
                    return info.IPAddress.ToString();
                }
            }

            public string VideoMode
            {
                get
                {
                    string modeText = info.VideoMode.ToString();
                    // Portrait slaves show the mode's text with a "p" appended.
                    if (info.IsPortrait)
                    {
                        modeText += "p";
                    }
                    return modeText;
                }
            }

            public string RecorderVersion
            {
                get
                {
                    return info.RecorderVersion.ToString();
                }
            }

            public bool IsSelected
            {
                get
                {
                    return isSelected;
                }
                set
                {
                    // Raising IsSelected here is what the parent listens for to update
                    // HasAnySlaveSelected.
                    SetPropertyValue(value, ref isSelected, "IsSelected");
                }
            }

            public SlaveInfo Info
            {
                get
                {
                    return info;
                }
            }

            public SlaveCompatibility Compatibility
            {
                get
                {
                    return compatibility;
                }
            }
        }
    }
}
