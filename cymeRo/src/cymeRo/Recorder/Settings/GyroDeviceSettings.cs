/*
 * Holds the saved settings for one gyro device and its screen view, and flags each change through
 * the base class's modification tracking. The scalar setters and any edit to the property list
 * call OnModified, which also hooks the device's children so that their later changes bubble up
 * here. The property entries and a non-null screen are reported as children.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using cymeRo.Core.Rendering;

namespace cymeRo.Recorder.Settings
{
    public class GyroDeviceSettings : SettingsBase
    {
        private string devicePath;
        private string modelName;
        private bool isEnabled;
        private int index;
        private byte[] calibrationData;
        private readonly ObservableCollection<PropertySettings> properties = new ObservableCollection<PropertySettings>();
        private bool propertiesNotAppliedToDevice;
        private GyroScreenSettings screen;

        public GyroDeviceSettings()
        {
            // Adding, removing or replacing entries in Properties marks this object modified, and
            // that call also re-hooks each current entry's Modified event.
            properties.CollectionChanged += properties_CollectionChanged;
        }

        private void properties_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnModified();
        }

        public string DevicePath
        {
            get { return devicePath; }
            set { devicePath = value; OnModified(); }
        }

        public string ModelName
        {
            get { return modelName; }
            set { modelName = value; OnModified(); }
        }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; OnModified(); }
        }

        public int Index
        {
            get { return index; }
            set { index = value; OnModified(); }
        }

        /// <summary>
        /// Assigning a new array raises Modified, but changing bytes inside the existing array does
        /// not.
        /// </summary>
        public byte[] CalibrationData
        {
            get { return calibrationData; }
            set { calibrationData = value; OnModified(); }
        }

        [System.Xml.Serialization.XmlArray]
        public ObservableCollection<PropertySettings> Properties
        {
            get { return properties; }
        }

        /// <summary>
        /// Excluded from XML, and its setter skips OnModified, so this flag is neither saved nor
        /// counted as an unsaved change.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool PropertiesNotAppliedToDevice
        {
            get { return propertiesNotAppliedToDevice; }
            set { propertiesNotAppliedToDevice = value; }
        }

        public GyroScreenSettings Screen
        {
            get { return screen; }
            set { screen = value; OnModified(); }
        }

        protected override IEnumerable<SettingsBase> ChildSettings
        {
            get
            {
                // Properties are listed first, then Screen; a null Screen is skipped, so
                // MarkAsNonModified never visits it.
                foreach (PropertySettings property in Properties)
                {
                    yield return property;
                }
                if (Screen != null) 
                {
                    yield return Screen;
                }
            }
        }
    }

    /// <summary>
    /// Tracks only View; without a ChildSettings override it has no children.
    /// </summary>
    public class GyroScreenSettings : SettingsBase
    {
        private GyroViewKind view;

        public GyroViewKind View
        {
            get { return view; }
            set { view = value; OnModified(); }
        }
    }
}
