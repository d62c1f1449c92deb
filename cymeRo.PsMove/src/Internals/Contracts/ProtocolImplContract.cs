/*
 * Base for IProtocolImpl: calibration decoding does nothing and leaves the calibration unchanged,
 * while subclasses must decode state buffers and read calibration data from a HidDevice.
 */
using zalleLixMath;
using cymeRo.BluetoothAndHid;

namespace cymeRo.PsMove.Internals.Contracts
{
  /// <summary>
  /// DecodeCalibrationTo is not virtual, so every subclass inherits this no-op and cannot override
  /// it.
  /// </summary>
  [System.Diagnostics.CodeAnalysis.SuppressMessage( "ReSharper", "RedundantNameQualifier" )]
  [System.Diagnostics.CodeAnalysis.SuppressMessage( "ReSharper", "AssignmentIsFullyDiscarded" )]
  internal abstract class ProtocolImplContract : IProtocolImpl
  {
    /// <inheritdoc />
    public void DecodeCalibrationTo( byte[] buffer, ref PsMoveCalibration calibration )
    {
      // Nothing to do here.
    }

    /// <inheritdoc />
    public abstract bool DecodeStateTo( byte[] buffer, ref PsMoveState state );

    /// <inheritdoc />
    public abstract byte[] ReadCalibrationData( HidDevice device );
  }
}
