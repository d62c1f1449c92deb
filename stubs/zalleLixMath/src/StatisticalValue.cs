// Stand-in: replaces StatisticalValue of the maker's zalleLixMath library, which no part holds. Written from its callers.
using System.Runtime.Serialization;

namespace zalleLixMath
{
    /// <summary>
    /// Summary of a series of measurements. An immutable value, all zeros by default (statistics that
    /// were never measured, as a converted recording's); crosses WCF through the data contract
    /// serializer.
    /// </summary>
    [DataContract]
    public struct StatisticalValue
    {
        [DataMember]
        private readonly double average;
        [DataMember]
        private readonly double deviation;
        [DataMember]
        private readonly double min;
        [DataMember]
        private readonly double max;

        public StatisticalValue(double average, double deviation, double min, double max)
        {
            this.average = average;
            this.deviation = deviation;
            this.min = min;
            this.max = max;
        }

        public double Average => average;

        /// <summary>
        /// Standard deviation of the measurements.
        /// </summary>
        public double Deviation => deviation;

        public double Min => min;

        public double Max => max;

        public override bool Equals(object obj) =>
            obj is StatisticalValue other && average.Equals(other.average) && deviation.Equals(other.deviation) && min.Equals(other.min) && max.Equals(other.max);

        public override int GetHashCode() => average.GetHashCode() ^ deviation.GetHashCode() ^ min.GetHashCode() ^ max.GetHashCode();

        public static bool operator ==(StatisticalValue first, StatisticalValue second) => first.Equals(second);

        public static bool operator !=(StatisticalValue first, StatisticalValue second) => !first.Equals(second);
    }
}
