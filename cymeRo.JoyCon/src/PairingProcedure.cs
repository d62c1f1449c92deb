/*
 * Runs a cancellable pairing loop for controllers and reports stage and prompt text to a progress
 * view. Run goes through two phases in order. The first waits for a usable Bluetooth radio,
 * records controllers that are already connected and removes known but disconnected ones. The
 * second repeatedly tries to authenticate and enable HID on any controller not recorded, until a
 * new gyro source reports Ready. The gyro-source snapshot taken in the first phase is what the
 * second compares against. Cancel from the view sets a flag checked between passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using cytaRia;
using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.BluetoothAndHid;

using cymeRo.JoyCon.Properties;

namespace cymeRo.JoyCon
{
    internal sealed class PairingProcedure: IDisposable
    {
        /// <summary>
        /// Subscribed in the constructor and unsubscribed in Dispose.
        /// </summary>
        private readonly IProgressView progressView;

        private static readonly TraceWriter trace = new TraceWriter(typeof (PairingProcedure));

        /// <summary>
        /// Set by the view's Cancel handler, possibly on another thread; volatile, so both loops
        /// see the change without locking.
        /// </summary>
        private volatile bool canceled;

        /// <summary>
        /// Addresses connected when the first phase ran; the second phase skips them. Duplicates
        /// from several radios do not matter, since the list is only searched with Contains.
        /// </summary>
        private readonly IList<BluetoothAddress> existingJoyCons = new List<BluetoothAddress>();

        /// <summary>
        /// Gyro sources that existed before pairing; a Ready source outside this list marks
        /// success.
        /// </summary>
        private IList<IGyroSource> joyConSourcesBefore;

        public PairingProcedure(IProgressView progressView)
        {
            this.progressView = progressView;
            progressView.Cancel += HandleCancel;
        }

        public void Dispose()
        {
            progressView.Cancel -= HandleCancel;
        }

        /// <summary>
        /// True only when both phases succeed. Each phase returns false only after cancellation, so
        /// false always means the user cancelled.
        /// </summary>
        public bool Run()
        {
            if (!SeekBluetoothRadio())
                return false;

            if (!SeekNewJoyCons())
                return false;

            return true;
        }

        /// <summary>
        /// Repeats every 250 ms until at least one radio passes EnsureConnectable. For each such
        /// radio, connected controllers are recorded and disconnected ones are removed, with a 500
        /// ms pause after each removal that succeeds. An exception on one radio is logged and the
        /// next radio is tried. An enumeration exception is logged and the pass is retried. The
        /// prompt appears only after the first failed pass.
        /// </summary>
        private bool SeekBluetoothRadio()
        {
            progressView.Stage = Resources.PairingStage_SeekingBluetooth;
            progressView.Prompt = null;

            trace.Information("Seeking Bluetooth adapters");
            // Taken once, before any device is removed or paired.
            joyConSourcesBefore = JoyConGyroSourceProvider.Instance.Enumerate().ToList();

            while (!canceled)
            {
                try
                {
                    var anyFound = false;

                    foreach (var btRadio in BluetoothRadio.FindAll(int.MaxValue))
                    {
                        try
                        {
                            // The radio is disposed after use, even when an exception escapes.
                            using (btRadio)
                            {
                                if (DeviceUtils.EnsureConnectable(btRadio))
                                {
                                    trace.Information($"Bluetooth radio found. MAC address: {btRadio.Address}");
                                    anyFound = true;

                                    foreach (var btDevice in DeviceUtils.EnumerateJoyCons(btRadio))
                                    {
                                        if (btDevice.IsConnected)
                                        {
                                            trace.Information($"Adding existing JoyCon: {btDevice.Address}");
                                            existingJoyCons.Add(btDevice.Address);
                                        }
                                        else
                                        {
                                            trace.Information($"Removing '{btDevice}' bluetooth device");
                                            // A failed removal is only logged; the controller
                                            // stays neither recorded nor removed.
                                            if (btDevice.TryRemove())
                                            {
                                                trace.Information($"'{btDevice}' bluetooth device removed");
                                                Thread.Sleep(500);
                                            }
                                            else
                                            {
                                                trace.Warning($"Can't remove '{btDevice}' bluetooth device");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            trace.Warning(ex, $"Exception during working with bluetooth radio {btRadio}");
                        }
                    }

                    // All radios have already been handled in this pass; one connectable radio is
                    // enough.
                    if (anyFound)
                        return true;
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, "Can't enumerate all bluetooth radios");
                }

                Thread.Sleep(250);
                progressView.Prompt = Resources.PairingPrompt_SeekingBluetooth;
            }

            return false;
        }

        /// <summary>
        /// Repeats every 100 ms. For each unrecorded controller: refresh, authenticate if needed,
        /// then enable HID only once authenticated. After a second refresh it counts as added only
        /// if it is authenticated, connected and has HID installed. Success also needs a gyro
        /// source missing from the first snapshot to be Ready; otherwise the loop continues.
        /// </summary>
        private bool SeekNewJoyCons()
        {
            progressView.Stage = Resources.PairingStage_SeekingNewJoyCons;
            progressView.Prompt = Resources.PairingPrompt_SeekingNewJoyCons;

            trace.Information("Seeking new JoyCons");

            while (!canceled)
            {
                try
                {
                    var anyFound = false;

                    foreach (var btRadio in BluetoothRadio.FindAll(int.MaxValue))
                    {
                        try
                        {
                            using (btRadio)
                            {
                                if (DeviceUtils.EnsureConnectable(btRadio))
                                {
                                    trace.Information(
                                        $"Working with bluetooth radio with MAC address: {btRadio.Address}");

                                    foreach (var device in DeviceUtils.EnumerateJoyCons(btRadio))
                                    {
                                        if (!existingJoyCons.Contains(device.Address))
                                        {
                                            // The result is ignored here; the later TryRefresh
                                            // gates the final check.
                                            device.TryRefresh();

                                            var isAuth = device.IsAuthenticated;
                                            var isHid = DeviceUtils.IsHidServiceInstalled(device);

                                            if (!isAuth || !isHid)
                                            {
                                                // Cleared while an attempt runs and restored at the
                                                // end of each pass.
                                                progressView.Prompt = null;

                                                trace.Information($"Trying to add device {device}");

                                                if (!isAuth)
                                                {
                                                    isAuth = device.TryAuthenticate();
                                                    if (!isAuth)
                                                        trace.Warning($"Can't authenticate device {device}");
                                                }

                                                // HID is enabled only after authentication has
                                                // succeeded.
                                                if (isAuth && !isHid)
                                                {
                                                    isHid = device.TrySetServiceState(BluetoothService.HumanInterfaceDevice, true);
                                                    if (!isHid)
                                                        trace.Warning($"Can't set HID service for device {device}");
                                                }
                                            }

                                            // Re-reads the device state so the check below
                                            // reflects the changes just made.
                                            if (device.TryRefresh())
                                            {
                                                isHid = DeviceUtils.IsHidServiceInstalled(device);

                                                if (device.IsAuthenticated && device.IsConnected && isHid)
                                                {
                                                    trace.Information($"Device {device} added");
                                                    anyFound = true;
                                                }
                                                else
                                                {
                                                    trace.Information(
                                                        $"Device {device} is not added: IsAuthenticated={device.IsAuthenticated} IsConnected={device.IsConnected}, IsHidServiceInstalled={isHid}");
                                                }
                                            }
                                            else
                                            {
                                                trace.Warning($"Can't refresh information about device {device}");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            trace.Warning(ex, $"Exception during working with bluetooth radio {btRadio}");
                        }
                    }

                    if (anyFound)
                    {
                        // For example, with sources {A} before and {A, B} now, success needs B to
                        // be Ready. An added device whose source is not Ready yet leads to another
                        // pass.
                        var forNow = JoyConGyroSourceProvider.Instance.Enumerate().ToList();

                        if (forNow.Except(joyConSourcesBefore).Any(w => w.Status == GyroSourceStatus.Ready))
                        {
                            trace.Information("DONE");
                            return true;
                        }
                        else
                        {
                            trace.Information($"No new HID found. New attempt.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, "Can't enumerate all bluetooth radios");
                }

                Thread.Sleep(100);
                progressView.Prompt = Resources.PairingPrompt_SeekingNewJoyCons;
            }

            return false;
        }

        /// <summary>
        /// Only sets the flag. A running loop notices it at its next while check, so the current
        /// pass, including its sleeps, finishes first.
        /// </summary>
        private void HandleCancel(object src, EventArgs e)
        {
            trace.Information("Canceled by user");
            canceled = true;
        }
    }
}
