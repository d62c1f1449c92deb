// Written from the callers in cymeRo and cymeRo.Rendering.SharpDX: no file of the first commit declares it. Name and
// RaisePropertyChanged come from the part's older VideoPanelChannel (now BitmapVideoPanelChannel).
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace zensaNix.VideoPanel
{
    public abstract class VideoPanelChannelBase : IVideoPanelChannel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        string name;
        public string Name
        {
            get { return name; }
            set
            {
                if (value != name)
                {
                    name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        int rotationDegrees;
        public virtual int RotationDegrees
        {
            get { return rotationDegrees; }
            set
            {
                if (value != rotationDegrees)
                {
                    rotationDegrees = value;
                    RaisePropertyChanged("RotationDegrees");
                    RaisePropertyChanged("PreferredAspectRatio");
                }
            }
        }

        /// <summary>
        /// Width over height; a quarter turn (90, 270, -90 ...) swaps them.
        /// </summary>
        public virtual double PreferredAspectRatio
        {
            get
            {
                return (RotationDegrees / 90) % 2 == 0
                    ? (double)Width / Height
                    : (double)Height / Width;
            }
        }

        protected abstract int Width { get; }

        protected abstract int Height { get; }

        public abstract bool CanMakeScreenshots { get; }

        public abstract UIElement CreateImageElement();

        public abstract BitmapSource MakeScreenshot();

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
