/*
 * Constants and enums for the controller's HID protocol: packet sizes, rumble blocks, subcommand
 * ids and their payload codes, and SPI flash addresses. JoyConDevice builds its packets and
 * decodes its reports from these values, so their byte values must match the device.
 */
namespace cymeRo.JoyCon.Internals
{
    // ReSharper disable InconsistentNaming
    // ReSharper disable CheckNamespace
    // ReSharper disable IdentifierTypo

    internal static class Protocol
    {
        /// <summary>
        /// Outgoing packet size of 49 bytes; ExecCommand writes payload from byte 11, which leaves
        /// room for 38.
        /// </summary>
        public const int COMMAND_LENGTH = 0x31;
        /// <summary>
        /// Size of the buffer every incoming report is read into.
        /// </summary>
        public const int MAX_REPORT_LENGTH = 362;
        /// <summary>
        /// Minimum length of a decodable 0x30 report; the third IMU sample ends at byte 48.
        /// </summary>
        public const int STANDARD_REPORT_LENGTH = 0x31;
        public const int STANDARD_REPORTS_PER_SECOND = 66; 

        /// <summary>
        /// Eight-byte blocks copied into bytes 2–9 of outgoing packets; RUMBLE_OFF goes into every
        /// subcommand packet.
        /// </summary>
        public static readonly byte[] RUMBLE_OFF = {0x00, 0x01, 0x40, 0x40, 0x00, 0x01, 0x40, 0x40};
        public static readonly byte[] RUMBLE_ON_LOW = {0x00, 0x01, 0x3d, 0x72, 0x00, 0x01, 0x3D, 0x72};
        public static readonly byte[] RUMBLE_ON_HIGH = { 0xf4, 0xc8, 0x40, 0x40, 0xf4, 0xc8, 0x40, 0x40 };

        /// <summary>
        /// Subcommand ids that ExecCommand writes into byte 10.
        /// </summary>
        public enum Command: byte
        {
            SetInputMode    = 0x03,
            ReadSpiFlash    = 0x10,
            SetLed          = 0x30,
            SetLedCycle     = 0x38,
            SwitchImu       = 0x40,
            SetImuSettings  = 0x41,
            SwitchVibration = 0x48,
        }

        /// <summary>
        /// Payload of SetInputMode; Standard produces the 0x30 reports the decoder accepts.
        /// </summary>
        public enum InputMode: byte
        {
            Standard     = 0x30,
            NfcInfraRed  = 0x31,
            SimpleHid    = 0x3F,
        }

        [System.Flags]
        public enum Leds: byte
        {
            Led1      = 0b0001,
            Led2      = 0b0010,
            Led3      = 0b0100,
            Led4      = 0b1000,
            BlinkLed1 = 0b0001_0000,
            BlinkLed2 = 0b0010_0000,
            BlinkLed3 = 0b0100_0000,
            BlinkLed4 = 0b1000_0000,
        }

        /// <summary>
        /// Flash addresses of the 3-axis calibration blocks. Each is read as 10 bytes, of which six
        /// are decoded.
        /// </summary>
        public static class Spi
        {
            public const int AddressUserAccOrigin     = 0x8028;
            public const int AddressUserAccRangeCoeff = 0x802E;

            public const int AddressUserGyroOrigin      = 0x8034;
            public const int AddressUserGyroRangeCoeff  = 0x803A;

            public const int AddressFactoryAccOrigin      = 0x6020;
            public const int AddressFactoryAccRangeCoeff  = 0x6026;

            public const int AddressFactoryGyroOrigin      = 0x602C;
            public const int AddressFactoryGyroRangeCoeff  = 0x6032;

            public const int AddressAccHorizontalOffset = 0x6080;

            public const byte LengthAccGyro = 10;
        }

        /// <summary>
        /// Two-bit device codes sent in the SetImuSettings payload.
        /// </summary>
        public enum GyroRange: byte
        {
            Dps250  = 0b00,
            Dps500  = 0b01,
            Dps1000 = 0b10,
            Dps2000 = 0b11,
            Default = Dps2000,
        }

        /// <summary>
        /// The values are device codes and are not ordered by range: G8 is 0 while G2 is 2.
        /// </summary>
        public enum AccRange: byte
        {
            // ReSharper disable once UnusedMember.Global
            G8      = 0b00,
            G4      = 0b01,
            G2      = 0b10,
            G16     = 0b11,
            Default = G8,
        }
        
        public enum GyroRate: byte
        {
            Hz833   = 0b00,
            Hz208   = 0b01,
            Default = Hz208,
        }

        public enum AccFilterBandwidth: byte
        {
            Hz200   = 0b00,
            Hz100   = 0b01,
            Default = Hz100,
        }

        public struct ImuSettings
        {
            public GyroRange GyroRange;
            public AccRange AccRange;
            public GyroRate GyroRate;
            public AccFilterBandwidth AccFilterBandwidth;
        }

    }
}
