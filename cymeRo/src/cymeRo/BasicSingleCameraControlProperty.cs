/*
 * Holds one camera setting in integer camera units and shows it to callers as a fraction of the
 * min..max range, converting on every read and write. Subclasses fill the protected fields. The
 * constructor sets only placeholder values: range 0..10, step 1, default 5, disabled.
 */
using System;

namespace cymeRo
{
    // Represent a basic type for all properties of camera
    internal class BasicSingleCameraControlProperty
    {
        #region Public_Properties

        public virtual double Value // Actual value
        {
            // A read maps minValue to 0.0 and maxValue to 1.0. A write is rounded to whole camera
            // units, so the value read back may differ from the one written.
            get { return FromCameraUnits(currentValue); }
            set { currentValue = ToCameraUnits(value); }
        }

        public double Min
        {
            get { return FromCameraUnits(minValue); }
        }

        public double Max
        {
            get { return FromCameraUnits(maxValue); }
        }

        public double Delta
        {
            get { return FromCameraUnitsDelta(delta); }
        }

        public double DefaultValue
        {
            get { return FromCameraUnits(defautValue); }
        }

        public bool IsEnabled
        {
            get { return isEnabled; }
        }

        #endregion //Public_Properties

        public BasicSingleCameraControlProperty()
        {
            minValue            = 0;
            maxValue            = 10;
            delta               = 1;
            defautValue         = 5;
            currentValue        = defautValue;

            isEnabled           = false;

        }

        #region PrivateMembers

        // These are sotred in units of this type 
        protected int minValue;
        protected int maxValue;
        protected int delta;
        protected int defautValue;
        protected int currentValue;

        protected bool isEnabled; // is this property enalbed for user to change or not

        /// <summary>
        /// Scales a step without subtracting minValue, because a step is a distance and not a
        /// position. Delta 1 over the range 0..10 gives 0.1.
        /// </summary>
        private double FromCameraUnitsDelta(int deltaInCameraUnits)
        {
            double range = (double) maxValue - (double) minValue;
            double offset = (double) deltaInCameraUnits;
            double res = offset/range;

            return res;
        }

        private double FromCameraUnits(int cameraUnits)
        {
            double range  = (double)maxValue - (double)minValue;
            double offset = (double)cameraUnits - (double)minValue;
            double res    = offset / range;

            return res;
        }

        /// <summary>
        /// Inverse of FromCameraUnits, with rounding. Over the range 0..10, 0.46 becomes 4.6 and
        /// rounds to 5. Values outside 0..1 are not clamped.
        /// </summary>
        private int ToCameraUnits(double value)
        {
            double range = (double)maxValue - (double)minValue;
            double val = value * range;
            int camaVal = (int)Math.Round(minValue + val);

            return camaVal;
        }

        #endregion //PrivateMembers

    }
}
