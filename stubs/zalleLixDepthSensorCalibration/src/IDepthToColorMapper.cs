// Stand-in: replaces IDepthToColorMapper of the maker's zalleLixDepthSensorCalibration library, which no part holds. Written from its implementers in the device parts.
namespace zalleLixDepthSensorCalibration
{
    /// <summary>
    /// A sensor's own mapping of one depth pixel at a given depth to colour-image coordinates.
    /// </summary>
    public interface IDepthToColorMapper
    {
        /// <returns>False when the pixel cannot be mapped.</returns>
        bool Map(int depthX, int depthY, short depthInMm, out int colorX, out int colorY);
    }
}
