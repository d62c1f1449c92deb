/*
 * Keeps at most one device's screen selected within a fixed set of devices. The devices are copied
 * into an array, and each one's property changes are handled. When a device becomes selected,
 * every other device is deselected and SelectionChanged fires once. When a device is deselected,
 * the event fires only if none remains selected. Setting Selection just flips a device's flag and
 * leaves the rest to the handler. Dispose detaches the handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace cymeRo.Recorder.ViewModel
{
	internal class ScreenSelectionModel : IDisposable
	{
		private IDeviceWithScreenViewModel[] devices;

		public IDeviceWithScreenViewModel Selection
		{
			get
			{
				// SingleOrDefault throws if more than one device is selected, so the
				// single-selection rule must hold whenever this is read.
				return devices.SingleOrDefault((IDeviceWithScreenViewModel d) => d.IsScreenSelected);
			}
			set
			{
				if (value == null)
				{
					ClearSelection();
				}
				else
				{
					// A device outside the constructed set is rejected rather than selected.
					if (!devices.Contains(value))
					{
						throw new ArgumentOutOfRangeException("value");
					}
					value.IsScreenSelected = true;
				}
			}
		}

		/// <summary>
		/// Cast throws InvalidCastException on enumeration if a device does not implement
		/// INotifyPropertyChanged.
		/// </summary>
		private IEnumerable<INotifyPropertyChanged> DevicesAsNpc => devices.Cast<INotifyPropertyChanged>();

		public event EventHandler SelectionChanged;

		public ScreenSelectionModel(IEnumerable<IDeviceWithScreenViewModel> devices)
		{
			this.devices = devices.ToArray();
			foreach (INotifyPropertyChanged item in DevicesAsNpc)
			{
				item.PropertyChanged += Device_PropertyChanged;
			}
		}

		public void Dispose()
		{
			foreach (INotifyPropertyChanged item in DevicesAsNpc)
			{
				item.PropertyChanged -= Device_PropertyChanged;
			}
		}

		private void ClearSelection()
		{
			if (Selection != null)
			{
				Selection.IsScreenSelected = false;
			}
		}

		/// <summary>
		/// Each deselection re-enters Device_PropertyChanged. It raises nothing there, because the
		/// new selection is still set.
		/// </summary>
		private void EnsureSingleSelection(IDeviceViewModel selection)
		{
			foreach (IDeviceWithScreenViewModel device in devices)
			{
				if (device != selection)
				{
					device.IsScreenSelected = false;
				}
			}
		}

		private void RaiseSelectionChanged()
		{
			this.SelectionChanged?.Invoke(this, EventArgs.Empty);
		}

		private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			IDeviceWithScreenViewModel deviceWithScreenViewModel = (IDeviceWithScreenViewModel)sender;
			if (!(e.PropertyName == "IsScreenSelected"))
			{
				return;
			}
			if (deviceWithScreenViewModel.IsScreenSelected)
			{
				EnsureSingleSelection(deviceWithScreenViewModel);
				RaiseSelectionChanged();
			}
			else if (Selection == null)
			{
				RaiseSelectionChanged();
			}
		}
	}
}
