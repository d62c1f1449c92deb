// Stand-in: replaces CoordinatesRotator and CoordinatesRotators of the maker's zalleLixDepthSensorCalibration library, which no part holds. Written from their callers.
using System;
using System.Linq;

namespace zalleLixDepthSensorCalibration
{
    /// <summary>
    /// The rotation that a depth-to-colour approximation's coordinates are taken in.
    /// </summary>
    public sealed class CoordinatesRotator
    {
        internal CoordinatesRotator(VideoRotation rotation)
        {
            Rotation = rotation;
        }

        public VideoRotation Rotation { get; }
    }

    public static class CoordinatesRotators
    {
        private static readonly CoordinatesRotator[] rotators =
            Enum.GetValues(typeof(VideoRotation)).Cast<VideoRotation>().Select(r => new CoordinatesRotator(r)).ToArray();

        /// <summary>
        /// One shared rotator per rotation.
        /// </summary>
        public static CoordinatesRotator Get(VideoRotation rotation) => rotators.First(r => r.Rotation == rotation);
    }
}
