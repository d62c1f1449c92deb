/*
 * Persists one camera's settings: device path, model, enabled flag, index, its per-property
 * settings and an optional screen section. Each persisted setter and every change to the
 * Properties collection calls OnModified. ChildSettings exposes the property entries and the
 * screen to the base class as children.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Xml.Serialization;

namespace cymeRo.Recorder.Settings
{
    public class CameraSettings : SettingsBase
    {
        private readonly ObservableCollection<PropertySettings> properties = new ObservableCollection<PropertySettings>();
        private string devicePath;
        private string modelName;
        private bool isEnabled;
        private int index;
        private bool propertiesNotAppliedToCamera;
        private VideoScreenSettings screen;

        public CameraSettings()
        {
            // Adding, removing, replacing or clearing entries counts as a modification. This also
            // happens when XmlSerializer fills the get-only collection by adding items. Changes
            // inside an entry do not raise this event.
            this.properties.CollectionChanged += (sender, e) => this.OnModified();
        }

        protected override IEnumerable<SettingsBase> ChildSettings
        {
            get
            {
                // The properties come first, in collection order. Screen is appended only when it
                // is not null.
                foreach (SettingsBase property in this.Properties)
                    yield return property;
                if (this.Screen != null)
                    yield return this.Screen;
            }
        }

        public string DevicePath
        {
            get => this.devicePath;
            // OnModified is called even when the value does not change.
            set
            {
                this.devicePath = value;
                this.OnModified();
            }
        }

        public string ModelName
        {
            get => this.modelName;
            set
            {
                this.modelName = value;
                this.OnModified();
            }
        }

        public bool IsEnabled
        {
            get => this.isEnabled;
            set
            {
                this.isEnabled = value;
                this.OnModified();
            }
        }

        public int Index
        {
            get => this.index;
            set
            {
                this.index = value;
                this.OnModified();
            }
        }

        [XmlArray]
        public ObservableCollection<PropertySettings> Properties => this.properties;

        /// <summary>
        /// This flag is excluded from XML, and its setter does not call OnModified, so changing it
        /// never marks the settings as modified.
        /// </summary>
        [XmlIgnore]
        public bool PropertiesNotAppliedToCamera
        {
            get => this.propertiesNotAppliedToCamera;
            set => this.propertiesNotAppliedToCamera = value;
        }

        public VideoScreenSettings Screen
        {
            get => this.screen;
            set
            {
                // Null is accepted; ChildSettings then leaves the screen out.
                this.screen = value;
                this.OnModified();
            }
        }
    }
}
