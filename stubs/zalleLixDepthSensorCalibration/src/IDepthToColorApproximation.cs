// Stand-in: replaces IDepthToColorApproximation and DepthToColorApproximation of the maker's zalleLixDepthSensorCalibration library, which no part holds. Written from their callers.
using System;
using System.Globalization;

namespace zalleLixDepthSensorCalibration
{
    /// <summary>
    /// Linear approximation of a sensor's depth-to-colour mapping, for depth pixel (x, y) at depth z
    /// in millimetres:
    /// colorX = HorizontalOffset + HorizontalXCoefficient * x + HorizontalYCoefficient * y + DepthCoefficient / z,
    /// colorY = VerticalOffset + VerticalXCoefficient * x + VerticalYCoefficient * y.
    /// The depth term is the parallax of a colour camera that sits beside the depth camera.
    /// </summary>
    public interface IDepthToColorApproximation
    {
        double DepthCoefficient { get; }
        double HorizontalOffset { get; }
        double HorizontalXCoefficient { get; }
        double HorizontalYCoefficient { get; }
        double VerticalOffset { get; }
        double VerticalXCoefficient { get; }
        double VerticalYCoefficient { get; }

        /// <summary>
        /// The sensor SDK's own calibration, as raw bytes of the kind named by <see cref="SpecCalibrationDataKind"/>.
        /// </summary>
        byte[] SpecCalibrationData { get; }
        SpecCalibrationDataKind SpecCalibrationDataKind { get; }

        /// <summary>
        /// The rotation the coordinates are taken in; null for none.
        /// </summary>
        CoordinatesRotator CoordinatesRotator { get; }

        /// <summary>
        /// The two formulas with their coefficients, one per line.
        /// </summary>
        string FormatAsString(IFormatProvider formatProvider = null);
    }

    public sealed class DepthToColorApproximation : IDepthToColorApproximation
    {
        public DepthToColorApproximation()
        {
        }

        /// <summary>
        /// Copies every member of <paramref name="source"/>; the calibration bytes are shared.
        /// </summary>
        public DepthToColorApproximation(IDepthToColorApproximation source)
        {
            DepthCoefficient = source.DepthCoefficient;
            HorizontalOffset = source.HorizontalOffset;
            HorizontalXCoefficient = source.HorizontalXCoefficient;
            HorizontalYCoefficient = source.HorizontalYCoefficient;
            VerticalOffset = source.VerticalOffset;
            VerticalXCoefficient = source.VerticalXCoefficient;
            VerticalYCoefficient = source.VerticalYCoefficient;
            SpecCalibrationData = source.SpecCalibrationData;
            SpecCalibrationDataKind = source.SpecCalibrationDataKind;
            CoordinatesRotator = source.CoordinatesRotator;
        }

        public double DepthCoefficient { get; set; }
        public double HorizontalOffset { get; set; }
        public double HorizontalXCoefficient { get; set; }
        public double HorizontalYCoefficient { get; set; }
        public double VerticalOffset { get; set; }
        public double VerticalXCoefficient { get; set; }
        public double VerticalYCoefficient { get; set; }
        public byte[] SpecCalibrationData { get; set; }
        public SpecCalibrationDataKind SpecCalibrationDataKind { get; set; }
        public CoordinatesRotator CoordinatesRotator { get; set; }

        public string FormatAsString(IFormatProvider formatProvider = null)
        {
            return string.Format(formatProvider ?? CultureInfo.CurrentCulture,
                "colorX = {0:G6} + {1:G6} * x + {2:G6} * y + {3:G6} / z\ncolorY = {4:G6} + {5:G6} * x + {6:G6} * y",
                HorizontalOffset, HorizontalXCoefficient, HorizontalYCoefficient, DepthCoefficient,
                VerticalOffset, VerticalXCoefficient, VerticalYCoefficient);
        }
    }
}
