using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.BluetoothAndHid;

namespace cymeRo.PsMove
{
	/// <summary>
	/// Three-stage pairing: find a suitable Bluetooth radio; write its address into a PS Move
	/// plugged in by USB, so the controller connects to it; then poll until the controller,
	/// unplugged and switched on, connects and shows up as a new gyro source. Each stage loops
	/// until it succeeds or the user cancels. Unsubscribes from the view's Cancel event on Dispose.
	/// </summary>
	internal sealed class PairingProcedure : IDisposable
	{
		private const string SeekingOfBluetoothStage = "Seeking Bluetooth radios...";
		private const string PromptToTurnOnBluetoothAdapter = "Make sure your Bluetooth radio is turned on and is not in airplane mode.";
		private const string SettingHostAddressStage = "Connecting the PS Move by USB...";
		private const string PromptToPlugUsb = "Connect the PS Move to this computer with a USB cable.";
		private const string SeekingOfNewPsMovesStage = "Seeking new PS Moves...";
		private const string PromptToPressPsButton = "Unplug the USB cable and press the PS button of the controller.";

		/// <summary>
		/// Feature report 0x05 takes the host address, least significant byte first, in bytes 1-6.
		/// </summary>
		private const byte SetHostAddressReportId = 0x05;
		private const int SetHostAddressReportLength = 23;

		public PairingProcedure(IProgressView progressView)
		{
			this.progressView = progressView;
			progressView.Cancel += HandleCancel;
		}

		void HandleCancel(object src, EventArgs e)
		{
			trace.Information("Canceled by user");
			canceled = true;
		}

		public void Dispose()
		{
			progressView.Cancel -= HandleCancel;
		}

		/// <summary>
		/// Returns false only if the user cancels.
		/// </summary>
		public bool Run()
		{
			return SeekBluetoothRadio() && SetHostAddress() && SeekNewPsMoves();
		}

		bool SeekBluetoothRadio()
		{
			progressView.Stage = SeekingOfBluetoothStage;
			progressView.Prompt = null;
			trace.Information("Seeking of Bluetooth adapters");
			psMoveSourcesBefore = PsGyroSourceProvider.Instance.Enumerate().ToList();
			while(!canceled)
			{
				try
				{
					foreach(BluetoothRadio radio in BluetoothRadio.FindAll(int.MaxValue))
					{
						try
						{
							using(radio)
							{
								if(radio.IsSuitable() && !hostAddress.HasValue)
								{
									trace.Information("Bluetooth radio found. MAC address: {0}", radio.Address);
									hostAddress = radio.Address;
									foreach(BluetoothDevice device in radio.EnumeratePsMoves())
									{
										// Connected controllers are kept; stale entries are removed so they
										// can pair again.
										if(device.IsConnected)
										{
											existingPsMoves.Add(device.Address);
										}
										else if(!device.TryRemove())
										{
											trace.Warning("Can't remove '{0}' bluetooth device", device);
										}
									}
								}
							}
						}
						catch(Exception ex)
						{
							trace.Warning(ex, "Exception during working with bluetooth radio {0}", radio);
						}
					}
					if(hostAddress.HasValue)
					{
						return true;
					}
				}
				catch(Exception ex)
				{
					trace.Warning(ex, "Can't enumerate all bluetooth radios");
				}

				Thread.Sleep(SeekingRadioInterval);
				progressView.Prompt = PromptToTurnOnBluetoothAdapter;
			}
			return false;
		}

		/// <summary>
		/// A controller on USB has a HID path without the Bluetooth HID service in it.
		/// </summary>
		bool SetHostAddress()
		{
			progressView.Stage = SettingHostAddressStage;
			progressView.Prompt = PromptToPlugUsb;
			var report = new byte[SetHostAddressReportLength];
			report[0] = SetHostAddressReportId;
			Array.Copy(hostAddress.Value.ToEightBytes(), 0, report, 1, 6);
			var bluetoothHid = BluetoothService.HumanInterfaceDevice.Guid.ToString();
			while(!canceled)
			{
				try
				{
					var usbPaths = HidDevice.FindPaths(PsGyroSourceProvider.VendorId, PsGyroSourceProvider.ProductId)
						.Where(p => p.IndexOf(bluetoothHid, StringComparison.OrdinalIgnoreCase) < 0).ToList();
					foreach(var path in usbPaths)
					{
						using(var device = new HidDevice(path))
						{
							device.Open();
							device.SetFeature(report);
						}
						trace.Information("Host address {0} written to {1}", hostAddress, path);
					}
					if(usbPaths.Count > 0)
					{
						return true;
					}
				}
				catch(Exception ex)
				{
					trace.Warning(ex, "Can't write the host address");
				}

				Thread.Sleep(SeekingHidInterval);
			}
			return false;
		}

		bool SeekNewPsMoves()
		{
			progressView.Stage = SeekingOfNewPsMovesStage;
			progressView.Prompt = PromptToPressPsButton;
			while(!canceled)
			{
				try
				{
					bool deviceAdded = false;
					foreach(BluetoothRadio radio in BluetoothRadio.FindAll(int.MaxValue))
					{
						try
						{
							using(radio)
							{
								if(radio.IsSuitable())
								{
									foreach(BluetoothDevice device in radio.EnumeratePsMoves().Where(d => !existingPsMoves.Contains(d.Address)))
									{
										if(!device.IsHidServiceInstalled() && !device.TrySetServiceState(BluetoothService.HumanInterfaceDevice, true))
										{
											trace.Warning("Can't set HID service for device {0}", device);
										}

										if(device.TryRefresh() && device.IsConnected && device.IsHidServiceInstalled())
										{
											trace.Information("Device {0} added", device);
											deviceAdded = true;
										}
									}
								}
							}
						}
						catch(Exception ex)
						{
							trace.Warning(ex, "Exception during working with bluetooth radio {0}", radio);
						}
					}
					// A connected HID device is not enough on its own; a new source must be Ready.
					if(deviceAdded && PsGyroSourceProvider.Instance.Enumerate().Except(psMoveSourcesBefore).Any(s => s.Status == GyroSourceStatus.Ready))
					{
						trace.Information("DONE");
						return true;
					}
				}
				catch(Exception ex)
				{
					trace.Warning(ex, "Can't enumerate all bluetooth radios");
				}

				Thread.Sleep(SeekingHidInterval);
			}
			return false;
		}

		volatile bool canceled = false;

		private const int SeekingHidInterval = 100;
		private const int SeekingRadioInterval = 250;

		private readonly IProgressView progressView;
		static readonly TraceWriter trace = new TraceWriter(typeof(PairingProcedure));
		IList<IGyroSource> psMoveSourcesBefore;
		BluetoothAddress? hostAddress;
		readonly IList<BluetoothAddress> existingPsMoves = new List<BluetoothAddress>();
	}
}
