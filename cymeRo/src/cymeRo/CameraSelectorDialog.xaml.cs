/*
 * Lets the user choose which video input devices to use and in what order, and keeps both choices
 * in the registry under a key the caller supplies. SelectCameras lists DirectShow video inputs
 * plus the names from PSEyeVideoSource, and shows one check box per device, checked unless it was
 * excluded last time. After the modal dialog closes, it fills SelectedCameras, saves the unchecked
 * devices, reorders the selection to the saved order and writes that order back. SwapCameras
 * exchanges two entries and saves again. Devices are keyed by DevicePath for DsDevice entries and
 * by ToString for all others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Text;
using DirectShowLib;
using PlayStationEye;

namespace cymeRo
{
    /// <summary>
    /// Interaction logic for CameraSelectorDialog.xaml
    /// </summary>
    public partial class CameraSelectorDialog : Window
    {
        /// <summary>
        /// Holds DsDevice or string entries in the order they are to be used. SwapCameras takes
        /// indices into this list.
        /// </summary>
        public List<object> SelectedCameras = new List<object>();
        private const string CAMERA_ORDER_KEY_VALUE = "CameraOrder";
        private string registryKey;
        
        public CameraSelectorDialog()
        {
            InitializeComponent();
        }

        public void SelectCameras(Window owner, string registryKey)
        {
            this.registryKey = registryKey;
            // A newline-separated list of keys as produced by GetDeviceName. A missing value means
            // nothing is excluded.
            object val = Registry.GetValue(registryKey, "ExcludedCameras", null);
            string[] excludedCameras = new string[] { };
            if (val != null)
                excludedCameras = val.ToString().Split('\n');

            this.Owner = owner;
            this.SelectedCameras.Clear();
            this.CameraPanel.Children.Clear();

            object[] dss = ListDevices();
            if (dss.Length > 0)
            {
                for (int i = 0; i < dss.Length; i++)
                {
                    // remove PS3Eye camera from the list, because it will be added using PS3Eye driver
                    if (dss[i] is DsDevice && ((DsDevice)dss[i]).Name == "PS3Eye Camera")
                    {
                        continue;
                    }

                    CheckBox cb = new CheckBox();
                    cb.DataContext = dss[i];
                    if (dss[i] is DsDevice)
                    {
                        DsDevice d = (DsDevice)dss[i];
                        // Falls back to the device path in brackets when DirectShow gives no
                        // friendly name.
                        cb.Content = string.IsNullOrEmpty(d.Name) ? "[" + d.DevicePath + "]" : d.Name;
                    }
                    else if (dss[i] is string)
                    {
                        cb.Content = "PLAYSTATION Eye Camera (zalleLix Driver)";
                    }
                    cb.ToolTip = GetDeviceName(dss[i]);
                    // The tooltip holds the device key, so exclusion matching uses that key and
                    // not the displayed label.
                    cb.IsChecked = !excludedCameras.Contains(cb.ToolTip);
                    CameraPanel.Children.Add(cb);
                }

                // Numbers duplicate labels. Three boxes all labelled X become "X #1", "X #2" and
                // "X #3". A box that has received a suffix no longer matches, so each group is
                // numbered only once, through its first member.
                for (int i = 0; i < CameraPanel.Children.Count; i++)
                {
                    var idx = 1;
                    for (int j = i + 1; j < CameraPanel.Children.Count; j++)
                    {
                        var cb2 = (CheckBox)CameraPanel.Children[j];
                        var cb = (CheckBox)CameraPanel.Children[i];

                        if (cb2.Content.ToString() == cb.Content.ToString())
                        {
                            cb2.Content += " #" + (++idx);
                        }
                    }
                    if (idx > 1)
                        ((CheckBox) CameraPanel.Children[i]).Content += " #1";
                }

                // Blocks until the window closes. The check states read afterwards are kept
                // however the window was closed.
                ShowDialog();
                var nonselectedCameras = new List<string>();
                // update selection
                for (int i = 0; i < CameraPanel.Children.Count; i++)
                {
                    CheckBox cb = (CheckBox)CameraPanel.Children[i];
                    if (cb.IsChecked == true)
                    {
                        SelectedCameras.Add(cb.DataContext);
                    }
                    else
                    {
                        nonselectedCameras.Add(GetDeviceName(cb.DataContext));
                    }
                }

                // Replaces the exclusion list with only the devices unchecked now, so devices that
                // are not currently listed drop out of it.
                val = string.Join("\n", nonselectedCameras.ToArray());
                Registry.SetValue(registryKey, "ExcludedCameras", val);

                RestoreCameraOrderFromRegistry();
            }
        }

        private static object[] ListDevices()
        {
            List<object> devices = new List<object>(DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice));
            string[] psEyeDeviceNames = PSEyeVideoSource.ListAvailableDevices();
            foreach (var psEyeDeviceName in psEyeDeviceNames)
            {
                devices.Add(psEyeDeviceName);
            }
            return devices.ToArray();
        }

        private void OK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // These static preferences change only on OK. Closing the window another way leaves
            // them as they were.
            VideoSource.PrefereMJPG = UseMJPEG.IsChecked.Value;
            VideoSource.PrefereRAW = UseRAW.IsChecked.Value;
            Close();
        }

        /// <summary>
        /// Swaps the two entries in place and saves the new order at once. Both indices must be
        /// valid positions in SelectedCameras.
        /// </summary>
        internal void SwapCameras(int fromIndex, int toIndex)
        {
            object tmp = SelectedCameras[fromIndex];
            SelectedCameras[fromIndex] = SelectedCameras[toIndex];
            SelectedCameras[toIndex] = tmp;

            SaveCameraOrderToRegistry();
        }

        /// <summary>
        /// Joins the keys of SelectedCameras with newlines. For example, two devices give
        /// "keyA\nkeyB".
        /// </summary>
        private void SaveCameraOrderToRegistry()
        {
            var sb = new StringBuilder();
            foreach (var selectedCamera in SelectedCameras)
            {
                if (sb.Length > 0)
                    sb.Append('\n');
                sb.Append(GetDeviceName(selectedCamera));
            }
            Registry.SetValue(registryKey, CAMERA_ORDER_KEY_VALUE, sb.ToString());
        }

        /// <summary>
        /// Returns cameras back in the right order saved before in registry.
        /// After that - re-saves the order to put new names of added cameras to registry.
        /// </summary>
        private void RestoreCameraOrderFromRegistry()
        {
            var val = Registry.GetValue(registryKey, CAMERA_ORDER_KEY_VALUE, null);
            if (val != null)
            {
                var lastOrder = val.ToString();
                string[] previousNames = lastOrder.Split('\n');
                if (previousNames.Length > 0)
                {
                    // Sized for the larger of the saved list and the current selection, so every
                    // saved slot and every new camera fits. Saved slots with no connected match
                    // stay null.
                    object[] orderedCameras = new object[Math.Max(previousNames.Length, SelectedCameras.Count)];

                    // First we pick-up all cameras that were preferred in the past
                    // & are still connected. Those cameras will be at the front of
                    // orderedCameras array and will receive preferred indexes.
                    for (int i = 0; i < previousNames.Length; i++)
                    {
                        var idx = FindCameraByStringName(previousNames[i]);
                        if (idx >= 0)
                        {
                            orderedCameras[i] = SelectedCameras[idx];
                            SelectedCameras[idx] = null;
                        }
                    }

                    // Then if there are new cameras connected (i.e. are still left
                    // in SelectedCameras), we should add them after the preferrered
                    // cameras from the previous collection, that were already added.
                    int lastUsedIndex = 0;
                    foreach(var newCamera in SelectedCameras)
                        if (newCamera != null)
                        {
                            // New cameras take the first null slots in turn. With saved order [B,
                            // X, A], X not connected, and selection [A, B, C], the array becomes
                            // [B, C, A].
                            while (orderedCameras[lastUsedIndex] != null)
                                lastUsedIndex ++;
                            orderedCameras[lastUsedIndex] = newCamera;
                        }

                    // finally we overwrite the whole SelectedCameras array:
                    lastUsedIndex = 0;
                    // Compacts the non-null entries back into SelectedCameras. Each selected
                    // camera was placed exactly once, so every position is rewritten.
                    foreach (var camera in orderedCameras)
                        if(camera != null)
                            SelectedCameras[lastUsedIndex++] = camera;
                }
            }

            // save the cameras in the right order (without re-written order, newly
            // added cameras would be missing in registry)
            SaveCameraOrderToRegistry();
        }

        /// <summary>
        /// Returns the first match. Entries already set to null are never matched, because
        /// GetDeviceName maps null to null.
        /// </summary>
        private int FindCameraByStringName(string name)
        {
            for (var i = 0; i < SelectedCameras.Count; i++)
            {
                if (GetDeviceName(SelectedCameras[i]) == name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Gives the registry key for a device: DevicePath for a DsDevice, otherwise ToString,
        /// which for a string entry is the string itself.
        /// </summary>
        private static string GetDeviceName(object device)
        {
            if (device == null)
                return null;

            if (device is DsDevice)
                return ((DsDevice)device).DevicePath;

            return device.ToString();
        }

    }
}
