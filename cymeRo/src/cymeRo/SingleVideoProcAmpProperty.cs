/*
 * Wraps one DirectShow IAMVideoProcAmp property, such as gain or hue, for a single DirectShow
 * source, in the same way as the camera-control wrapper. The range, step, default and current
 * value are read once at construction, and the public constructor registers the wrapper with its
 * source.
 */
using DirectShowLib;

namespace cymeRo
{
    class SingleVideoProcAmpProperty : BasicSingleCameraControlProperty
    {
        readonly VideoProcAmpProperty id;

        public VideoProcAmpProperty Id
        {
            get { return id; }
        }

        readonly IAMVideoProcAmp videoProcAmp;
        VideoProcAmpFlags flags;

        public override double Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                base.Value = value;
                if (videoProcAmp != null)
                {
                    // The device receives currentValue after the base setter has run, always
                    // flagged as manual.
                    videoProcAmp.Set(id, currentValue, VideoProcAmpFlags.Manual);
                }
            }
        }

        public SingleVideoProcAmpProperty(VideoProcAmpProperty id, DirectShowVideoSource video)
            : this(id, video.VideoProcAmp)
        {
            video.Add(this);
        }

        private SingleVideoProcAmpProperty(VideoProcAmpProperty id, IAMVideoProcAmp videoProcAmp)
        {
            this.id = id;

            this.videoProcAmp = videoProcAmp;

            if (videoProcAmp != null)
            {
                videoProcAmp.GetRange(id, out minValue, out maxValue, out delta, out defautValue, out flags);

                // Enabled only when the reported flags include manual control; without a
                // VideoProcAmp the property stays disabled.
                isEnabled = (flags & VideoProcAmpFlags.Manual) == VideoProcAmpFlags.Manual;

                videoProcAmp.Get(id, out currentValue, out flags);
            }
            else
            {
                isEnabled = false;
            }
        }

    }
}
