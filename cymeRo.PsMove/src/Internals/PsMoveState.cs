using zalleLixMath;

namespace cymeRo.PsMove.Internals
{
  /// <summary>
  /// One input report: two accelerometer and gyroscope samples (the second is the newer) and one
  /// magnetometer reading, all raw.
  /// </summary>
  internal struct PsMoveState
  {
    /// <summary>
    /// Button bits; see the constants of <see cref="Zcm1ProtocolImpl"/>.
    /// </summary>
    public int Buttons;

    public byte Trigger;

    /// <summary>
    /// 0 to 5, or 0xEE charging and 0xEF charged on USB.
    /// </summary>
    public byte Battery;

    /// <summary>
    /// The controller's 16-bit counter.
    /// </summary>
    public int TimeStamp;

    public Point3d Accel1;
    public Point3d Accel2;

    public Point3d Gyro1;
    public Point3d Gyro2;

    public Point3d Magnetometer;
  }
}
