// Written from the callers in cymeRo: no file of the first commit declares it.
using System;

namespace zensaNix.VideoPanel
{
    /// <summary>
    /// One screen of a video panel: up to two channels shown in a layout. The screen owns its
    /// channels: it hands them its rotation and disposes them with itself.
    /// </summary>
    public class VideoPanelScreen : ViewModelBase, IDisposable
    {
        string name;
        public string Name
        {
            get { return name; }
            set { SetPropertyValue(value, ref name); }
        }

        object tag;
        public object Tag
        {
            get { return tag; }
            set { SetPropertyValue(value, ref tag); }
        }

        VideoPanelScreenLayout layout = VideoPanelScreenLayout.Merged;
        public VideoPanelScreenLayout Layout
        {
            get { return layout; }
            set { SetPropertyValue(value, ref layout, nameof(Layout), nameof(EffectiveLayout)); }
        }

        /// <summary>
        /// The layout as shown: Empty without a primary channel, Merged with one channel only.
        /// </summary>
        public VideoPanelScreenLayout EffectiveLayout
        {
            get { return GetEffectiveLayout(Layout, PrimaryChannel != null, SecondaryChannel != null); }
        }

        internal static VideoPanelScreenLayout GetEffectiveLayout(VideoPanelScreenLayout layout, bool hasPrimary, bool hasSecondary)
        {
            if (!hasPrimary || layout == VideoPanelScreenLayout.Empty)
                return VideoPanelScreenLayout.Empty;
            return hasSecondary ? layout : VideoPanelScreenLayout.Merged;
        }

        IVideoPanelChannel primaryChannel;
        public IVideoPanelChannel PrimaryChannel
        {
            get { return primaryChannel; }
            set
            {
                if (SetPropertyValue(value, ref primaryChannel, nameof(PrimaryChannel), nameof(EffectiveLayout)))
                    ApplyRotation(value);
            }
        }

        IVideoPanelChannel secondaryChannel;
        public IVideoPanelChannel SecondaryChannel
        {
            get { return secondaryChannel; }
            set
            {
                if (SetPropertyValue(value, ref secondaryChannel, nameof(SecondaryChannel), nameof(EffectiveLayout)))
                    ApplyRotation(value);
            }
        }

        bool mirror;
        public bool Mirror
        {
            get { return mirror; }
            set { SetPropertyValue(value, ref mirror); }
        }

        int rotationDegrees;
        public int RotationDegrees
        {
            get { return rotationDegrees; }
            set
            {
                if (SetPropertyValue(value, ref rotationDegrees))
                {
                    ApplyRotation(PrimaryChannel);
                    ApplyRotation(SecondaryChannel);
                }
            }
        }

        void ApplyRotation(IVideoPanelChannel channel)
        {
            if (channel != null)
                channel.RotationDegrees = rotationDegrees;
        }

        public void Dispose()
        {
            (PrimaryChannel as IDisposable)?.Dispose();
            (SecondaryChannel as IDisposable)?.Dispose();
        }
    }
}
