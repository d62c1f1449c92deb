/*
 * Maps one depth pixel and its depth in millimetres to a color-image pixel through the SDK
 * projection and reports success as a bool. Each call reuses the same one-element point arrays, so
 * calls on one instance share that state.
 */
using zalleLixDepthSensorCalibration;
using cytaRia;
namespace cymeRo.RealSense {
  internal sealed class DepthToColorMapper : IDepthToColorMapper {
    readonly PXCMProjection projection;
    readonly TraceWriter trace;
    readonly PXCMPoint3DF32[] pos_uvz = new PXCMPoint3DF32[1];
    readonly PXCMPointF32[] pos_ij = new PXCMPointF32[1];
    public DepthToColorMapper(PXCMProjection projection, TraceWriter trace) {
      this.projection = projection;
      this.trace = trace;
    }
    public bool Map(int depthX, int depthY, short depthInMm, out int colorX, out int colorY) {
      // Both outputs stay -1 whenever false is returned.
      colorX = colorY = -1;
      pos_uvz[0] = new PXCMPoint3DF32(depthX, depthY, depthInMm);
      var status = projection.MapDepthToColor(pos_uvz, pos_ij);
      if(status.IsError()) {
        trace.Warning("projection.MapDepthToColor() returns {0}", status);
        return false;
      }
      // Negative coordinates mean no color pixel was found; this is logged at information level,
      // not as a warning. Example: 12.6, 7.4 rounds to 13, 7.
      if(pos_ij[0].x>=0&&pos_ij[0].y>=0) {
        colorX = (int)System.Math.Round(pos_ij[0].x);
        colorY = (int)System.Math.Round(pos_ij[0].y);
        return true;
      }
      trace.Information("projection.MapDepthToColor(depthX: {0}, depthY: {1}, depthInMm: {2}) returns {3}:{4}", depthX, depthY, depthInMm, pos_ij[0].x, pos_ij[0].y);
      return false;
    }
  }
}
