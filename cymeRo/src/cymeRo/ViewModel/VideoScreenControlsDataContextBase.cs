/*
 * Base view model for the controls of a video screen that has a primary and an optional secondary
 * channel. It offers a screenshot command that copies the image of one channel to the clipboard
 * and beeps when that fails. It also translates between the screen's panel layout and the
 * user-facing VideoScreenLayout values. When a depth-based layout is chosen and the primary
 * channel is not depth, the two channels are swapped before the layout is applied. Derived classes
 * supply PrimaryChannelIsDepth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using zensaNix;
using zensaNix.VideoPanel;

namespace cymeRo.ViewModel
{
    internal abstract class VideoScreenControlsDataContextBase : ScreenControlsDataContextBase, IVideoScreenControlsDataContext
    {
        private readonly DelegateCommand makeScreenshotCommand;

        protected abstract bool PrimaryChannelIsDepth { get; }

        protected VideoScreenControlsDataContextBase(VideoPanelScreen screen)
            : base(screen)
        {
            this.makeScreenshotCommand = new DelegateCommand(OnMakeScreenshot, CanMakeScreenshot);
        }

        public ICommand MakeScreenshotCommand
        {
            get { return this.makeScreenshotCommand; }
        }

        private IVideoPanelChannel GetChannelForScreenshot()
        {
            // The secondary channel is used only for the side-by-side layouts; a merged layout, or
            // a screen with no secondary channel, uses the primary channel.
            if (Screen.Layout == VideoPanelScreenLayout.Merged || Screen.SecondaryChannel == null)
            {
                return Screen.PrimaryChannel;
            }
            else
            {
                return Screen.SecondaryChannel;
            }
        }

        private BitmapSource GetImageForScreenshot()
        {
            IVideoPanelChannel channel = GetChannelForScreenshot();
            return (channel != null) ? channel.MakeScreenshot() : null;
        }

        private void OnMakeScreenshot()
        {
            BitmapSource image = GetImageForScreenshot();
            if (image != null)
            {
                if (ClipboardHelper.TrySetImage(image))
                {
                    return;
                }
            }
            // Beeps both when no image could be taken and when the clipboard refused it.
            Console.Beep();
        }

        /// <summary>
        /// Gives the command its enabled state: a channel must exist and accept screenshots.
        /// </summary>
        private bool CanMakeScreenshot()
        {
            IVideoPanelChannel channel = GetChannelForScreenshot();
            return channel != null && channel.CanMakeScreenshots;
        }

        public bool Mirror
        {
            get { return Screen.Mirror; }
            set { Screen.Mirror = value; OnPropertyChanged("Mirror"); }
        }

        public IEnumerable<VideoScreenLayout> AvailableLayouts
        {
            get { return GetAvailableLayouts(); }
        }

        /// <summary>
        /// With a single channel only the current layout is listed, so CanChangeLayout is false;
        /// with two channels Color is never offered.
        /// </summary>
        private IEnumerable<VideoScreenLayout> GetAvailableLayouts()
        {
            if (Screen.SecondaryChannel == null)
            {
                yield return Layout;
            }
            else
            {
                yield return VideoScreenLayout.ColorInDepth;
                yield return VideoScreenLayout.DepthAndColor;
                yield return VideoScreenLayout.Depth;
            }
        }

        public bool CanChangeLayout
        {
            // True only when at least two layouts are listed.
            get { return this.AvailableLayouts.Skip(1).Any(); }
        }

        public VideoScreenLayout Layout
        {
            get { return GetLayout(); }
            // The requested value can be replaced inside SetLayout, yet the change notification is
            // still raised.
            set { if (value != Layout) { SetLayout(value); OnPropertyChanged("Layout"); } }
        }

        private VideoScreenLayout GetLayout()
        {
            // Reads EffectiveLayout rather than Layout and throws on any panel layout it cannot
            // map.
            switch (Screen.EffectiveLayout)
            {
                case VideoPanelScreenLayout.Merged:
                    return PrimaryChannelIsDepth ? VideoScreenLayout.Depth : VideoScreenLayout.Color;
                case VideoPanelScreenLayout.SideBySide:
                    return VideoScreenLayout.ColorInDepth;
                case VideoPanelScreenLayout.WeightedSideBySide:
                    return VideoScreenLayout.DepthAndColor;
                default:
                    throw new InvalidOperationException();
            }
        }

        private void SetLayout(VideoScreenLayout value)
        {
            if (Screen.SecondaryChannel == null)
            {
                // Without a secondary channel every request becomes Depth or Color, matching the
                // primary channel, and so maps to Merged.
                value = PrimaryChannelIsDepth ? VideoScreenLayout.Depth : VideoScreenLayout.Color;
            }
            if ((value == VideoScreenLayout.Depth || value == VideoScreenLayout.ColorInDepth || value == VideoScreenLayout.DepthAndColor) &&
                !PrimaryChannelIsDepth && Screen.SecondaryChannel != null)
            {
                // For example, DepthAndColor requested while the primary is color and a secondary
                // exists swaps the channels first, then selects WeightedSideBySide; a Color
                // request never swaps and selects Merged.
                SwapChannels();
            }
            switch (value)
            {
                case VideoScreenLayout.Depth:
                case VideoScreenLayout.Color:
                    Screen.Layout = VideoPanelScreenLayout.Merged;
                    break;
                case VideoScreenLayout.ColorInDepth:
                    Screen.Layout = VideoPanelScreenLayout.SideBySide;
                    break;
                case VideoScreenLayout.DepthAndColor:
                    Screen.Layout = VideoPanelScreenLayout.WeightedSideBySide;
                    break;
            }
        }

        private void SwapChannels()
        {
            IVideoPanelChannel temp = Screen.SecondaryChannel;
            Screen.SecondaryChannel = Screen.PrimaryChannel;
            Screen.PrimaryChannel = temp;
        }
    }
}
