using zalleLixMath;

namespace cymeRo.PsMove.Internals
{
  /// <summary>
  /// The controller's factory calibration: acceleration in g is (raw - AccZero) ^ AccScale,
  /// angular velocity in rad/s is raw ^ GyroScale.
  /// </summary>
  internal struct PsMoveCalibration
  {
    public Vector3d AccZero;

    public Vector3d AccScale;

    public Vector3d GyroScale;
  }
}
