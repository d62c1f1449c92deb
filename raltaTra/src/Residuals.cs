using System;
using System.Collections.Generic;

namespace raltaTra
{
    public partial class Residuals
    {
        public sealed class Observation
        {
            public enum ValueFlagType
            {
                Ok,
                Rejected
            };

            public ValueFlagType ValueFlag { get; set; }

            /// <summary>
            /// Projected minus observed image point.
            /// </summary>
            public Point2D Value { get; set; }
        }

        public sealed class ObservationStatistics
        {
            public ResidualsStatistics2D AllCameras { get; } = new ResidualsStatistics2D();
            public Dictionary<uint, ResidualsStatistics2D> IndividualCameras { get; } = new Dictionary<uint, ResidualsStatistics2D>();

            internal void Add(uint cameraId, double length)
            {
                AllCameras.XY.Add(length);
                if (!IndividualCameras.TryGetValue(cameraId, out var camera))
                    IndividualCameras[cameraId] = camera = new ResidualsStatistics2D();
                camera.XY.Add(length);
            }
        }

        /// <summary>
        /// By camera id, then by point id.
        /// </summary>
        public Dictionary<uint, Dictionary<uint, Observation>> Observations { get; } = new Dictionary<uint, Dictionary<uint, Observation>>();
        public Dictionary<PointQualification, ObservationStatistics> ObservationsStatistics { get; } = new Dictionary<PointQualification, ObservationStatistics>();
    }

    public sealed class ResidualsStatistics2D
    {
        /// <summary>
        /// Of the lengths of the 2D residuals.
        /// </summary>
        public ResidualsStatistics XY { get; } = new ResidualsStatistics();
    }

    public sealed class ResidualsStatistics
    {
        private double sum;
        private double sumOfSquares;

        public int Count { get; private set; }
        public double Max { get; private set; }
        public double Mean => sum / Count;
        public double RMS => Math.Sqrt(sumOfSquares / Count);

        internal void Add(double value)
        {
            Count++;
            sum += value;
            sumOfSquares += value * value;
            Max = Math.Max(Max, value);
        }
    }
}
