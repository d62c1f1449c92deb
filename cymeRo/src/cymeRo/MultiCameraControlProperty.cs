/*
 * Presents one camera setting, such as exposure or gain, across several video sources as a single
 * bindable value. Each constructor keeps only the sources that support the property, then copies
 * the first source's value into the others so they start aligned. Reads come from the first kept
 * source, with fixed fallbacks when none support the property. Writes go to every kept source and
 * raise PropertyChanged for "Value".
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace cymeRo
{
    class MultiCameraControlProperty : INotifyPropertyChanged
    {
        List<BasicSingleCameraControlProperty> properties = new List<BasicSingleCameraControlProperty>();

        public MultiCameraControlProperty(DirectShowLib.CameraControlProperty id, VideoSource[] videos)
        {
            foreach (var video in videos)
            {
                if (video.IsSupported(id))
                {
                    this.properties.Add((BasicSingleCameraControlProperty)video[id]);
                }
            }

            // Starts at 1 because the first entry supplies the reference value; with zero or one
            // entries the loop does nothing.
            for (int i = 1; i < properties.Count; i++)
                properties[i].Value = properties[0].Value;
        }

        public MultiCameraControlProperty(DirectShowLib.VideoProcAmpProperty id, VideoSource[] videos)
        {
            foreach (var video in videos)
            {
                if (video.IsSupported(id))
                    this.properties.Add((BasicSingleCameraControlProperty)video[id]);
            }

            for (int i = 1; i < properties.Count; i++)
                properties[i].Value = properties[0].Value;

        }

        public double Value
        {
            get
            {
                // With no supporting source the property reports a neutral range: value 0.5, min
                // 0, max 1 and step 0.1.
                if (properties.Count > 0)
                    return properties[0].Value;
                else
                    return 0.5;
            }
            set
            {
                foreach (var property in properties)
                    property.Value = value;

                OnValueChanged();
            }
        }
        public double Max
        {
            get
            {
                if (properties.Count > 0)
                    return properties[0].Max;
                else
                    return 1;
            }
        }
        public double Min
        {
            get
            {
                if (properties.Count > 0)
                    return properties[0].Min;
                else
                    return 0;
            }
        }
        public double Delta
        {
            get
            {
                if (properties.Count > 0)
                    return properties[0].Delta;
                else
                    return 0.1;
            }
        }
        public double DefaultValue
        {
            get
            {
                if (properties.Count > 0)
                    return properties[0].DefaultValue;
                else
                    return 0.5;
            }
        }
        public bool IsEnabled
        {
            get
            {
                // False when no source supports the property; otherwise it follows only the first
                // source's manual-control flag.
                return properties.Count > 0 && properties[0].IsEnabled;
            }
        }


        /// <summary>
        /// Public, so the notification can also be raised without writing a value.
        /// </summary>
        public void OnValueChanged()
        {
            OnPropertyChanged("Value");
        }

        void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
