/*
 * Wraps one DirectShow IAMCameraControl property for a single DirectShow source. The private
 * constructor reads the range, step, default and current value from the control, and the public
 * one also registers the wrapper with its source.
 */
using DirectShowLib;

namespace cymeRo
{
    class SingleCameraControlProperty
        : BasicSingleCameraControlProperty
    {
        readonly CameraControlProperty id;

        public CameraControlProperty Id
        {
            get { return id; }
        }

        readonly IAMCameraControl cameraControl;
        CameraControlFlags flags;

        public override double Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                base.Value = value;
                if (cameraControl != null)
                {
                    // Sends currentValue, as left by the base setter, and always in manual mode.
                    cameraControl.Set(id, currentValue, CameraControlFlags.Manual);
                }
            }
        }

        public SingleCameraControlProperty(CameraControlProperty id, DirectShowVideoSource video)
            : this(id, video.CameraControl)
        {
            video.Add(this);
        }

        private SingleCameraControlProperty(CameraControlProperty id, IAMCameraControl cameraControl)
        {
            this.id = id;

            this.cameraControl = cameraControl;

            if (cameraControl != null)
            {
                cameraControl.GetRange(id, out minValue, out maxValue, out delta, out defautValue, out flags);

                // Only properties that allow manual control are enabled; a null control also
                // leaves the property disabled.
                isEnabled = (flags & CameraControlFlags.Manual) == CameraControlFlags.Manual;

                cameraControl.Get(id, out currentValue, out flags);
            }
            else
            {
                isEnabled = false;
            }
        }

    }
}
