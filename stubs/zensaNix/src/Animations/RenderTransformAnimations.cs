// Stand-in for the zensaNix toolkit's RenderTransformAnimations (the maker's library, in no part): only the members the files call.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace zensaNix.Animations
{
    public static class RenderTransformAnimations
    {
        /// <summary>
        /// Moves the element toward direction by amplitude times its size, back past its place by as
        /// much, and home again, within duration.
        /// </summary>
        public static void Shake(UIElement element, ExpandDirection direction, TimeSpan duration, double amplitude)
        {
            bool horizontal = direction == ExpandDirection.Left || direction == ExpandDirection.Right;
            double offset = amplitude * (horizontal ? element.RenderSize.Width : element.RenderSize.Height);
            if (direction == ExpandDirection.Left || direction == ExpandDirection.Up)
                offset = -offset;

            var animation = new DoubleAnimationUsingKeyFrames { Duration = duration };
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(offset, KeyTime.FromPercent(0.25)));
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(-offset, KeyTime.FromPercent(0.75)));
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));

            var transform = new TranslateTransform();
            element.RenderTransform = transform;
            transform.BeginAnimation(horizontal ? TranslateTransform.XProperty : TranslateTransform.YProperty, animation);
        }
    }
}
