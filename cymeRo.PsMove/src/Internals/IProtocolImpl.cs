using cymeRo.BluetoothAndHid;

namespace cymeRo.PsMove.Internals
{
  /// <summary>
  /// The HID protocol of one controller model: its calibration feature reports and its input
  /// report.
  /// </summary>
  internal interface IProtocolImpl
  {
    /// <summary>
    /// Decodes the calibration blob that <see cref="ReadCalibrationData"/> returned.
    /// </summary>
    void DecodeCalibrationTo( byte[] buffer, ref PsMoveCalibration calibration );

    /// <summary>
    /// Decodes an input report; false when the buffer holds no state report.
    /// </summary>
    bool DecodeStateTo( byte[] buffer, ref PsMoveState state );

    /// <summary>
    /// Reads the calibration blob from the open device.
    /// </summary>
    byte[] ReadCalibrationData( HidDevice device );
  }
}
