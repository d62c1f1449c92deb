// Stand-in: replaces SkeletonModel and TrackingStatus of the maker's zalleLixSkeletonModels library, which no part holds. Written from their callers.
namespace zalleLixSkeletonModels
{
    /// <summary>
    /// Layout of the skeleton data a source records. Stored in recordings as an int; the zero
    /// value is the Kinect v2 model, which the format's readers size their buffers for.
    /// </summary>
    public enum SkeletonModel
    {
        Kinect2 = 0,
        Unknown = -1
    }

    /// <summary>
    /// How a joint was found. Stored in skeleton data as a byte.
    /// </summary>
    public enum TrackingStatus
    {
        NotTracked = 0,
        Guessed = 1,
        Tracked = 2
    }
}
