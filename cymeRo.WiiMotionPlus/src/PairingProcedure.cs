/*
 * Pairs new Wiimotes over Bluetooth in two polling stages. Progress is reported to an
 * IProgressView, and the view's Cancel event sets a flag that ends either stage. The first stage
 * snapshots the Wii gyro sources and waits for a suitable radio. On that radio it records the
 * addresses of already connected Wiimotes and tries to remove the unconnected ones. The second
 * stage enables the HID service on Wiimotes outside that record until one is connected with HID
 * installed and a Ready gyro source that was not in the snapshot appears. Dispose detaches the
 * Cancel handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.BluetoothAndHid;
using cymeRo.WiiMotionPlus.Properties;


namespace cymeRo.WiiMotionPlus
{
	internal sealed class PairingProcedure : IDisposable
	{
		public PairingProcedure(IProgressView progressView)
		{

			this.progressView = progressView;
			// The handler stays attached until Dispose and runs on whichever thread raises Cancel,
			// which is why the flag it sets is volatile.
			progressView.Cancel+= HandleCancel;
		}

		void HandleCancel(object src, EventArgs e)
		{
			trace.Information("Canceled by user");
			canceled = true;
		}

		public void Dispose()
		{
			progressView.Cancel-= HandleCancel;
		}

		public bool Run()
		{
			// The && short-circuits, so a cancel during the radio search skips the Wiimote search
			// and Run returns false.
			return SeekBluetoothRadio() && SeekNewWiimotes();
		}

		bool SeekBluetoothRadio()
		{
			progressView.Stage = Resources.SeekingOfBluetoothStage;
			progressView.Prompt= null;
			trace.Information("Seeking of Bluetooth adapters");
			// This snapshot is taken before any pairing so that the second stage can use Except to
			// find gyro sources that are new.
			this.wiiSourcesBefore = WiiGyroSourceProvider.Instance.Enumerate().ToList();
			while(!canceled)
			{
				try
				{
					bool radioFound = false;
					// The using block disposes each radio, and an exception on one radio is logged
					// while the loop continues with the next.
					foreach(BluetoothRadio radio in BluetoothRadio.FindAll(int.MaxValue))
					{
						try
						{
							using(radio)
							{
								if(radio.IsSuitable())
								{
									trace.Information("Bluetooth radio found. MAC address: {0}", radio.Address);
									radioFound = true;
									foreach(BluetoothDevice device in radio.EnumerateWiimotes())
									{
										if(device.IsConnected)
										{
											trace.Information("Adding existing Wiimote: {0}", device.Address);
											// Addresses recorded here are skipped by the second
											// stage, so Wiimotes that were already connected are
											// never treated as newly paired.
											existingWiimotes.Add(device.Address);
										}
										else
										{
											trace.Information("Removing '{0}' bluetooth device", device);
											if(device.TryRemove())
											{
												trace.Information("'{0}' bluetooth device removed", device);
												// The thread waits RetryInterval (500 ms) after each
												// successful removal, so removing three stale
												// devices adds 1.5 s.
												Thread.Sleep(RetryInterval);
											}
											else
											{
												trace.Warning("Can't remove '{0}' bluetooth device", device);
											}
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
					// The stage succeeds on the first pass that sees any suitable radio, even one
					// with no Wiimotes.
					if(radioFound)
					{
						return true;
					}
				}
				catch(Exception ex)
				{
					trace.Warning(ex, "Can't enumerate all bluetooth radios");
				}

				Thread.Sleep(SeekingRadioInterval);
				// This prompt is set only after a pass that found no suitable radio, so the user
				// is asked to turn on the adapter only when the first search fails.
				progressView.Prompt= Resources.PromptToTurnOnBluetoothAdapter;
			}
			return false;
		}

		bool SeekNewWiimotes()
		{
			progressView.Stage = Resources.SeekingOfNewWiimotesStage;
			progressView.Prompt= Resources.PromptToPressOneAndTwo;
			trace.Information("Seeking of new Wiimotes");
			// The warning for the second device name is shown at most once per run, and declining
			// it ends pairing with false.
			bool device2Warned = false;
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
									trace.Information("Working with bluetooth radio with MAC address: {0}", radio.Address);
									foreach(BluetoothDevice device in radio.EnumerateWiimotes())
									{
										if(!existingWiimotes.Contains(device.Address))
										{
											if(device.Name==Resources.BluetoothDeviceName2 && !device2Warned)
											{
												bool existingResult = progressView.Warn(Resources.WarnAboutDevice2, new Uri(Resources.Device2SupportLink));
												device2Warned = true;
												if(!existingResult)
												{
													return false;
												}
											}

											// HID is enabled only when it is not yet installed. If
											// that fails, it is only logged, and the device is
											// still refreshed and checked below.
											if(!device.IsHidServiceInstalled())
											{
												progressView.Prompt= null;
												trace.Information("Trying to add device {0}", device);
												if(!device.TrySetServiceState(BluetoothService.HumanInterfaceDevice, true))
												{
													trace.Warning("Can't set HID service for device {0}", device);
												}
											}

											if(device.TryRefresh())
											{
												bool hidServiceInstalled = device.IsHidServiceInstalled();
												if(device.IsConnected & hidServiceInstalled)
												{
													trace.Information("Device {0} added", device);
													deviceAdded = true;
												}
												else
												{
													trace.Information("Device {0} is not added: IsConnected={1}, IsHidServiceInstalled={2}", device, device.IsConnected, hidServiceInstalled);
												}
											}
											else
											{
												trace.Warning("Can't refresh information about device {0}", device);
											}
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
					if(deviceAdded)
					{
						// A connected HID device is not enough on its own; success requires a gyro
						// source that is new since the snapshot and has Ready status.
						if(WiiGyroSourceProvider.Instance.Enumerate().ToList().Except(wiiSourcesBefore).Any(w=>w.Status==GyroSourceStatus.Ready))
						{
							trace.Information("DONE");
							return true;
						}
						trace.Information("No new HID found. New attempt.");
					}
				}
				catch(Exception ex)
				{
					trace.Warning(ex, "Can't enumerate all bluetooth radios");
				}

				// The loop polls every 100 ms and restores the prompt, because enabling HID above
				// sets it to null.
				Thread.Sleep(SeekingHidInterval);
				progressView.Prompt= Resources.PromptToPressOneAndTwo;
			}
			return false;
		}

		/// <summary>
		/// The field is volatile so that a write from the Cancel handler is seen by the polling
		/// loops on the worker thread.
		/// </summary>
		volatile bool canceled = false;

		private const int RetryInterval = 500;
		private const int SeekingHidInterval = 100;
		private const int SeekingRadioInterval = 250;

		private readonly IProgressView progressView;
		static readonly TraceWriter trace = new TraceWriter(typeof(PairingProcedure));
		IList<IGyroSource> wiiSourcesBefore;
		/// <summary>
		/// Connected Wiimote addresses from the first stage, read by the second stage.
		/// </summary>
		readonly IList<BluetoothAddress> existingWiimotes = new List<BluetoothAddress>();
		
	}
}
