// Stand-in: replaces VideoRotationExtensions of the maker's zalleLixDepthSensorCalibration library, which no part holds. Written from its callers.
namespace zalleLixDepthSensorCalibration
{
    public static class VideoRotationExtensions
    {
        /// <summary>
        /// A quarter turn puts a landscape sensor upright.
        /// </summary>
        public static bool IsPortrait(this VideoRotation rotation) =>
            rotation == VideoRotation.Angle90 || rotation == VideoRotation.Angle270;

        /// <summary>
        /// Returns the pair swapped for a quarter turn and unchanged otherwise.
        /// </summary>
        public static (T, T) SwapHorizontalAndVerticalIfNeeded<T>(this VideoRotation rotation, T horizontal, T vertical) =>
            rotation.IsPortrait() ? (vertical, horizontal) : (horizontal, vertical);

        public static int ToDegrees(this VideoRotation rotation) => (int)rotation;

        /// <summary>
        /// The rotation of the same sensor turned upside down: half a turn more.
        /// </summary>
        public static VideoRotation FlipVertically(this VideoRotation rotation) => (VideoRotation)(((int)rotation + 180) % 360);
    }
}
