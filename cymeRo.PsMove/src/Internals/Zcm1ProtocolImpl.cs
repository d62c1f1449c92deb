using System;
using zalleLixMath;
using cymeRo.BluetoothAndHid;

namespace cymeRo.PsMove.Internals
{
  /// <summary>
  /// The first PS Move model (CECH-ZCM1, product id 0x03D5).
  /// </summary>
  internal sealed class Zcm1ProtocolImpl : IProtocolImpl
  {
    /// <summary>
    /// Input report 0x01 and each calibration feature report 0x10 are 49 bytes.
    /// </summary>
    public const int ReportLength = 49;

    public const int ButtonMove = 1 << 19;
    public const int ButtonT = 1 << 20;

    private const byte CalibrationReportId = 0x10;

    /// <summary>
    /// The three calibration reports joined: the first whole, the other two without their
    /// report id and block number.
    /// </summary>
    private const int CalibrationBlobSize = ReportLength + 2 * (ReportLength - 2);

    /// <summary>
    /// The gyroscope readings at 80 rpm about each axis: X at 0x46, Y at 0x50 and Z at 0x5A,
    /// each less its component of the bias vector at 0x2A (x, y, z at 0x2A, 0x2C, 0x2E).
    /// </summary>
    private static readonly int[] Gyro80RpmOffsets = { 0x46, 0x50, 0x5A };

    private const int GyroBiasOffset = 0x2A;

    private const double Radians80Rpm = 2.0 * Math.PI * 80.0 / 60.0;

    /// <summary>
    /// The blob holds accelerometer readings at rest in six orientations (x, y, z from 0x04, six
    /// bytes each), so every axis once reads +1 g and once -1 g; the gyroscope's bias; and
    /// gyroscope readings while turning at 80 rpm about each axis.
    /// </summary>
    public void DecodeCalibrationTo( byte[] buffer, ref PsMoveCalibration calibration )
    {
      var min = new Vector3d( double.MaxValue );
      var max = new Vector3d( double.MinValue );
      for( var orientation = 0; orientation < 6; orientation++ )
      {
        var reading = Read3( buffer, 0x04 + 6 * orientation );
        for( var i = 0; i < 3; i++ )
        {
          min[i] = Math.Min( min[i], reading[i] );
          max[i] = Math.Max( max[i], reading[i] );
        }
      }
      calibration.AccZero = ( max + min ) / 2.0;
      // max - min spans 2 g.
      calibration.AccScale = new Vector3d( 2.0 ) / ( max - min );

      var gyroScale = new Vector3d();
      for( var i = 0; i < 3; i++ )
      {
        gyroScale[i] = Radians80Rpm / ( Read16( buffer, Gyro80RpmOffsets[i] ) - Read16( buffer, GyroBiasOffset + 2 * i ) );
      }
      calibration.GyroScale = gyroScale;
    }

    /// <summary>
    /// Layout of report 0x01: buttons in bytes 1-4, trigger 5, counter high byte 11, battery 12,
    /// accelerometer 13 and 19, gyroscope 25 and 31 (x, y, z as 16-bit values offset by 0x8000),
    /// magnetometer 38-42 (12-bit signed), counter low byte 43.
    /// </summary>
    public bool DecodeStateTo( byte[] buffer, ref PsMoveState state )
    {
      if( buffer.Length < ReportLength || buffer[0] != 0x01 )
      {
        return false;
      }

      state.Buttons = buffer[2] | buffer[1] << 8 | ( buffer[3] & 0x01 ) << 16 | ( buffer[4] & 0xF0 ) << 13;
      state.Trigger = buffer[5];
      state.Battery = buffer[12];
      state.TimeStamp = buffer[11] << 8 | buffer[43];
      state.Accel1 = Read3( buffer, 13 );
      state.Accel2 = Read3( buffer, 19 );
      state.Gyro1 = Read3( buffer, 25 );
      state.Gyro2 = Read3( buffer, 31 );
      state.Magnetometer = new Point3d(
        TwelveBitSigned( ( buffer[38] & 0x0F ) << 8 | buffer[39] ),
        TwelveBitSigned( buffer[40] << 4 | buffer[41] >> 4 ),
        TwelveBitSigned( ( buffer[41] & 0x0F ) << 8 | buffer[42] ) );
      return true;
    }

    /// <summary>
    /// Reads feature report 0x10 three times; the controller answers with its three blocks in
    /// turn, numbered 0x00, 0x01 and 0x82 in byte 1.
    /// </summary>
    public byte[] ReadCalibrationData( HidDevice device )
    {
      var blob = new byte[CalibrationBlobSize];
      for( var i = 0; i < 3; i++ )
      {
        var report = new byte[ReportLength];
        report[0] = CalibrationReportId;
        device.GetFeature( report );
        switch( report[1] )
        {
          case 0x00:
            Array.Copy( report, 0, blob, 0, ReportLength );
            break;
          case 0x01:
            Array.Copy( report, 2, blob, ReportLength, ReportLength - 2 );
            break;
          case 0x82:
            Array.Copy( report, 2, blob, 2 * ReportLength - 2, ReportLength - 2 );
            break;
        }
      }
      return blob;
    }

    private static Point3d Read3( byte[] buffer, int offset )
    {
      return new Point3d( Read16( buffer, offset ), Read16( buffer, offset + 2 ), Read16( buffer, offset + 4 ) );
    }

    private static int Read16( byte[] buffer, int offset )
    {
      return ( buffer[offset] | buffer[offset + 1] << 8 ) - 0x8000;
    }

    private static int TwelveBitSigned( int value )
    {
      return ( value << 20 ) >> 20;
    }
  }
}
