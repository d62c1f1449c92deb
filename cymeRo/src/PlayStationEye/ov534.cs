/*
 * Drives the camera's bridge chip and the sensor behind it through one-byte USB vendor control
 * transfers. Bridge registers are read and written directly by ov534_reg_read and ov534_reg_write.
 * Sensor registers are reached indirectly: the sccb_* helpers load a register number, data and an
 * operation code into bridge registers 0xf2–0xf5 and poll 0xf6. Init picks one of three register
 * sequences (QVGA, VGA or VGA raw), programs the frame rate from a lookup table, then pushes the
 * public control fields to the sensor through the set methods. Each helper throws on a failed
 * transfer or status, so a sequence stops at the first failure with earlier writes already
 * applied.
 */
using System;
using System.Text;
using cymeRo;

namespace PlayStationEye
{
    class ov534
    {
        /// <summary>
        /// The numeric values match the lightfreq cases in setfreq: 0 takes the clear-and-return
        /// branch, 1 sets bit 0 of sensor register 0x42 and 2 clears it.
        /// </summary>
        public enum FlickerType
        {
            DisableAntiFlicker = 0,
            EnableAntiFlicker50Hz = 1,
            EnableAntiFlicker60Hz = 2
        }

        /// <summary>
        /// One row of the frame-rate tables: an fps threshold and the three bytes set_frame_rate
        /// writes to sensor registers 0x11 and 0x0d and to bridge register 0xe5.
        /// </summary>
        private struct rate_s
        {
            public int fps;
            public byte r11;
            public byte r0d;
            public byte re5;

            public rate_s(int fps, byte r11, byte r0d, byte re5)
            {
                this.fps = fps;
                this.r11 = r11;
                this.r0d = r0d;
                this.re5 = re5;
            }
        }

        /// <summary>
        /// Bridge registers the sccb_* helpers use to reach the sensor: 0xf1 holds the sensor's bus
        /// address, 0xf2 the sensor register, 0xf3 the byte to write, 0xf4 the byte read back, 0xf5
        /// the operation that starts the access and 0xf6 the status polled afterwards.
        /// </summary>
        private const byte OV534_REG_ADDRESS = 0xf1;	//sensor address
        private const byte OV534_REG_SUBADDR = 0xf2;
        private const byte OV534_REG_WRITE = 0xf3;
        private const byte OV534_REG_READ = 0xf4;
        private const byte OV534_REG_OPERATION = 0xf5;
        private const byte OV534_REG_STATUS = 0xf6;

	    /// <summary>
	    /// Codes written to 0xf5: sccb_reg_write uses WRITE_3, and sccb_reg_read issues WRITE_2
	    /// then READ_2, checking status after each.
	    /// </summary>
	    private const byte OV534_OP_WRITE_3 = 0x37;
        private const byte OV534_OP_WRITE_2 = 0x33;
        private const byte OV534_OP_READ_2 = 0xf9;

        /// <summary>
        /// Parts of the bmRequestType byte: ov534_reg_write sends DEVICE | VENDOR | OUT = 0x40 and
        /// ov534_reg_read sends DEVICE | VENDOR | IN = 0xC0.
        /// </summary>
        private const byte	USB_DIR_OUT	= 0;	
        private const byte	USB_DIR_IN = 0x80;	

        /* request types */
        private const byte	USB_TYPE_MASK	   =  (0x03 << 5);
        private const byte	USB_TYPE_STANDARD	=  (0x00 << 5);
        private const byte	USB_TYPE_CLASS 	=  (0x01 << 5);
        private const byte	USB_TYPE_VENDOR	=  (0x02 << 5);
        private const byte	USB_TYPE_RESERVED	=  (0x03 << 5);

        /* Definition of recipient types */
        private const byte	USB_RECIP_MASK	 	= 0x1F ;	/* lower 5 bits */
        private const byte	USB_RECIP_DEVICE	    = 0x00 ;
        private const byte	USB_RECIP_INTERFACE	= 0x01 ;
        private const byte	USB_RECIP_ENDPOINT 	= 0x02 ;
        private const byte	USB_RECIP_OTHER		= 0x03 ;
        private const byte	USB_RECIP_PORT		= 0x04 ;
        private const byte	USB_RECIP_RPIPE		= 0x05 ;

        /// <summary>
        /// Rows are {bridge register, value} pairs that reg_w_array writes in row order during
        /// ov534_init. Several registers appear many times (0x97 nine times, 0x1d eight times) and
        /// each write goes out in turn, so rows must not be reordered or merged.
        /// </summary>
        private readonly byte[,] bridge_init_ov772x = new byte[,]{
            { 0xc2, 0x0c },   // [06:00] - 04    |    @{0x30af}-0x30b0{...}
            { 0x88, 0xf8 },   // [06:00] - 05    |    @{0x30b2}-0x30b8{...}
            { 0xc3, 0x69 },   // [06:00] - 06    |    @{0x30ba}-0x30bc{...}
            { 0x89, 0xff },   // [06:00] - 07    |    @{0x30be}-0x30c4{...}
            { 0x76, 0x03 },   // [06:00] - 08    |    @{0x30c6}-0x30c8{...}
            { 0x92, 0x01 },   // [06:00] - 09    |    @{0x30ca}-0x30cc{...}
            { 0x93, 0x18 },   // [06:00] - 0a    |    @{0x30cf}-0x30d0{...}
            { 0x94, 0x10 },   // [06:00] - 0b    |    @{0x30d3}-0x30d4{...}
            { 0x95, 0x10 },   // [06:00] - 0c    |    @{0x30d7}-0x30d8{...}
            { 0xe2, 0x00 },   // [06:00] - 0d    |    @{0x30da}-0x30dc{...}
            { 0xe7, 0x3e },   // [06:00] - 0e    |    @{0x30de}-0x30e0{...}
            { 0x96, 0x00 },   // [06:00] - 0f    |    @{0x30e2}-0x30e4{...}
            { 0x97, 0x20 },   // [06:00] - 10    |    @{0x30e6}-0x30e8{...}
            { 0x97, 0x20 },   // [06:00] - 11    |    @{0x30ea}-0x30ec{...}
            { 0x97, 0x20 },   // [06:00] - 12    |    @{0x30ee}-0x30f0{...}
            { 0x97, 0x0a },   // [06:00] - 13    |    @{0x30f2}-0x30f4{...}
            { 0x97, 0x3f },   // [06:00] - 14    |    @{0x30f6}-0x30f8{...}
            { 0x97, 0x4a },   // [06:00] - 15    |    @{0x30fa}-0x30fc{...}
            { 0x97, 0x20 },   // [06:00] - 16    |    @{0x30fe}-0x3100{...}
            { 0x97, 0x15 },   // [06:00] - 17    |    @{0x3102}-0x3104{...}
            { 0x97, 0x0b },   // [06:00] - 18    |    @{0x3106}-0x3108{...}
            { 0x8e, 0x40 },   // [06:00] - 19    |    @{0x310a}-0x310c{...}
            { 0x1f, 0x81 },   // [06:00] - 1a    |    @{0x310e}-0x3110{...}
            { 0x34, 0x05 },   // [06:00] - 1b    |    @{0x3112}-0x3114{...}
            { 0xe3, 0x04 },   // [06:00] - 1c    |    @{0x3116}-0x3118{...}
            { 0x88, 0x00 },
            { 0x89, 0x00 },   // [06:00] - 1d    |    @{0x311a}-0x311c{...}
            { 0x76, 0x00 },   // [06:00] - 1e    |    @{0x311e}-0x3120{...}
            { 0xe7, 0x2e },   // [06:00] - 1f    |    @{0x3122}-0x3124{...}
            { 0x31, 0xf9 },   // [06:00] - 20    |    @{0x3126}-0x3128{...}
            { 0x25, 0x42 },   // [06:00] - 21    |    @{0x312a}-0x312c{...}
            { 0x21, 0xf0 },   // [06:00] - 22    |    @{0x312e}-0x3130{...}
            { 0x1c, 0x00 },   // [06:00] - 23    |    @{0x3132}-0x3134{...}
            { 0x1d, 0x40 },   // [06:00] - 24    |    @{0x3136}-0x3138{...}
            { 0x1d, 0x02 },   // [06:00] - 25    |    @{0x313a}-0x313c{...}
            { 0x1d, 0x00 },   // [06:00] - 26    |    @{0x313e}-0x3140{...}
            { 0x1d, 0x02 },   // [06:00] - 27    |    @{0x3142}-0x3144{...}
            { 0x1d, 0x58 },   // [06:00] - 28    |    @{0x3146}-0x3148{...}
            { 0x1d, 0x00 },   // [06:00] - 29    |    @{0x314a}-0x314c{...}
            { 0x1c, 0x0a },   // [06:00] - 2a    |    @{0x314e}-0x3150{...}
            { 0x1d, 0x08 },   // [06:00] - 2b    |    @{0x3152}-0x3154{...}
            { 0x1d, 0x0e },   // [06:00] - 2c    |    @{0x3156}-0x3158{...}
            { 0x8d, 0x1c },   // [06:00] - 2d    |    @{0x315a}-0x315c{...}
            { 0x8e, 0x80 },   // [06:00] - 2e    |    @{0x315e}-0x3160{...}
            { 0xe5, 0x04 },   // [06:00] - 2f    |    @{0x3162}-0x3164{...}
            { 0xc0, 0x50 },   // [06:00] - 30    |    @{0x3166}-0x3168{...}
            { 0xc1, 0x3c },   // [06:00] - 31    |    @{0x316a}-0x316c{...}
            { 0xc2, 0x0c },   // [06:00] - 32    |    @{0x316e}-0x3170{...}
        };
        
        /// <summary>
        /// Rows are {sensor register, value} pairs that sccb_w_array sends after
        /// bridge_init_ov772x. The first row is the same 0x80 write to 0x12 that ov534_init uses as
        /// a reset. Its values for 0x11, 0x0d and 0x13 are written again later in Init by
        /// set_frame_rate and setautogain_77, so those later values are the ones that remain.
        /// </summary>
        private readonly byte[,] sensor_init_ov772x = new byte[,]{
            { 0x12, 0x80 },   // [06:01] - 4e    |    @{0x3ff3}-0x3ff4{0x1230 = 0x80}
            { 0x11, 0x01 },   // [06:01] - 4f    |    @{0x3ff7}-0x3ff8{0x1130 = 0x01}
            { 0x11, 0x01 },   // [06:01] - 50    |    @{0x3ffb}-0x3ffc{0x1130 = 0x01}
            { 0x11, 0x01 },   // [06:01] - 51    |    @{0x3fff}-0x4000{0x1130 = 0x01}
            { 0x11, 0x01 },   // [06:01] - 52    |    @{0x4003}-0x4004{0x1130 = 0x01}
            { 0x11, 0x01 },   // [06:01] - 53    |    @{0x4007}-0x4008{0x1130 = 0x01}
            { 0x11, 0x01 },   // [06:01] - 54    |    @{0x400b}-0x400c{0x1130 = 0x01}
            { 0x11, 0x01 },   // [06:01] - 55    |    @{0x400f}-0x4010{0x1130 = 0x01}
            { 0x11, 0x01 },   // [06:01] - 56    |    @{0x4013}-0x4014{0x1130 = 0x01}
            { 0x11, 0x01 },   // [06:01] - 57    |    @{0x4017}-0x4018{0x1130 = 0x01}
            { 0x11, 0x01 },   // [06:01] - 58    |    @{0x401b}-0x401c{0x1130 = 0x01}
            { 0x11, 0x01 },   // [06:01] - 59    |    @{0x401f}-0x4020{0x1130 = 0x01}
            { 0x3d, 0x03 },   // [06:01] - 5a    |    @{0x4023}-0x4024{0x133d = 0x03}
            { 0x17, 0x26 },   // [06:01] - 5b    |    @{0x4027}-0x4028{0x1117 = 0x26}
            { 0x18, 0xa0 },   // [06:01] - 5c    |    @{0x402b}-0x402c{0x1118 = 0xa0}
            { 0x19, 0x07 },   // [06:01] - 5d    |    @{0x402f}-0x4030{0x1119 = 0x07}
            { 0x1a, 0xf0 },   // [06:01] - 5e    |    @{0x4033}-0x4034{0x111a = 0xf0}
            { 0x32, 0x00 },   // [06:01] - 5f    |    @{0x4037}-0x4038{0x1132 = 0x00}
            { 0x29, 0xa0 },   // [06:01] - 60    |    @{0x403b}-0x403c{0x1129 = 0xa0}
            { 0x2c, 0xf0 },   // [06:01] - 61    |    @{0x403f}-0x4040{0x112c = 0xf0}
            { 0x65, 0x20 },   // [06:01] - 62    |    @{0x4043}-0x4044{0x1165 = 0x20}
            { 0x11, 0x01 },   // [06:01] - 63    |    @{0x4047}-0x4048{0x1100 = 0x01}
            { 0x42, 0x7f },   // [06:01] - 64    |    @{0x404b}-0x404c{0x1142 = 0x7f}
            { 0x63, 0xaa },   // [06:01] - 65    |    @{0x404f}-0x4050{0x1163 = 0xaa}
            { 0x64, 0xff },   // [06:01] - 66    |    @{0x4053}-0x4054{0x1164 = 0xff}
            { 0x66, 0x00 },   // [06:01] - 67    |    @{0x4057}-0x4058{0x1166 = 0x00}
            { 0x13, 0xf0 },   // [06:01] - 68    |    @{0x405b}-0x405c{0x1113 = 0xf0}
            { 0x0d, 0x41 },   // [06:01] - 69    |    @{0x405f}-0x4060{0x110d = 0x41}
            { 0x0f, 0xc5 },   // [06:01] - 6a    |    @{0x4063}-0x4064{0x110f = 0xc5}
            { 0x14, 0x11 },   // [06:01] - 6b    |    @{0x4067}-0x4068{0x1114 = 0x11}
            { 0x22, 0x7f },   // [06:01] - 6c    |    @{0x406b}-0x406c{0x1122 = 0x7f}
            { 0x23, 0x03 },   // [06:01] - 6d    |    @{0x406f}-0x4070{0x1123 = 0x03}
            { 0x24, 0x40 },   // [06:01] - 6e    |    @{0x4073}-0x4074{0x1124 = 0x40}
            { 0x25, 0x30 },   // [06:01] - 6f    |    @{0x4077}-0x4078{0x1125 = 0x30}
            { 0x26, 0xa1 },   // [06:01] - 70    |    @{0x407b}-0x407c{0x1126 = 0xa1}
            { 0x2a, 0x00 },   // [06:01] - 71    |    @{0x407f}-0x4080{0x112a = 0x00}
            { 0x2b, 0x00 },   // [06:01] - 72    |    @{0x4083}-0x4084{0x112b = 0x00}
            { 0x6b, 0xaa },   // [06:01] - 73    |    @{0x4087}-0x4088{0x116b = 0xaa}
            { 0x13, 0xff },   // [06:01] - 74    |    @{0x408b}-0x408c{0x1113 = 0xff}
            { 0x90, 0x05 },   // [06:01] - 75    |    @{0x408f}-0x4090{0x1190 = 0x05}
            { 0x91, 0x01 },   // [06:01] - 76    |    @{0x4093}-0x4094{0x1191 = 0x01}
            { 0x92, 0x03 },   // [06:01] - 77    |    @{0x4097}-0x4098{0x1192 = 0x03}
            { 0x93, 0x00 },   // [06:01] - 78    |    @{0x409b}-0x409c{0x1193 = 0x00}
            { 0x94, 0x60 },   // [06:01] - 79    |    @{0x409f}-0x40a0{0x1194 = 0x60}
            { 0x95, 0x3c },   // [06:01] - 7a    |    @{0x40a3}-0x40a4{0x1195 = 0x3c}
            { 0x96, 0x24 },   // [06:01] - 7b    |    @{0x40a7}-0x40a8{0x1196 = 0x24}
            { 0x97, 0x1e },   // [06:01] - 7c    |    @{0x40ab}-0x40ac{0x1197 = 0x1e}
            { 0x98, 0x62 },   // [06:01] - 7d    |    @{0x40af}-0x40b0{0x1198 = 0x62}
            { 0x99, 0x80 },   // [06:01] - 7e    |    @{0x40b3}-0x40b4{0x1199 = 0x80}
            { 0x9a, 0x1e },   // [06:01] - 7f    |    @{0x40b7}-0x40b8{0x119a = 0x1e}
            { 0x9b, 0x08 },   // [06:01] - 80    |    @{0x40bb}-0x40bc{0x119b = 0x08}
            { 0x9c, 0x20 },   // [06:01] - 81    |    @{0x40bf}-0x40c0{0x119c = 0x20}
            { 0x9e, 0x81 },   // [06:01] - 82    |    @{0x40c3}-0x40c4{0x119e = 0x81}
            { 0xa6, 0x04 },   // [06:01] - 83    |    @{0x40c7}-0x40c8{0x11a6 = 0x04}
            { 0x7e, 0x0c },   // [06:01] - 84    |    @{0x40cb}-0x40cc{0x117e = 0x0c}
            { 0x7f, 0x16 },   // [06:01] - 85    |    @{0x40cf}-0x40d0{0x117f = 0x16}
            { 0x80, 0x2a },   // [06:01] - 86    |    @{0x40d3}-0x40d4{0x1180 = 0x2a}
            { 0x81, 0x4e },   // [06:01] - 87    |    @{0x40d7}-0x40d8{0x1181 = 0x4e}
            { 0x82, 0x61 },   // [06:01] - 88    |    @{0x40db}-0x40dc{0x1182 = 0x61}
            { 0x83, 0x6f },   // [06:01] - 89    |    @{0x40df}-0x40e0{0x1183 = 0x6f}
            { 0x84, 0x7b },   // [06:01] - 8a    |    @{0x40e3}-0x40e4{0x1184 = 0x7b}
            { 0x85, 0x86 },   // [06:01] - 8b    |    @{0x40e7}-0x40e8{0x1185 = 0x86}
            { 0x86, 0x8e },   // [06:01] - 8c    |    @{0x40eb}-0x40ec{0x1186 = 0x8e}
            { 0x87, 0x97 },   // [06:01] - 8d    |    @{0x40ef}-0x40f0{0x1187 = 0x97}
            { 0x88, 0xa4 },   // [06:01] - 8e    |    @{0x40f3}-0x40f4{0x1188 = 0xa4}
            { 0x89, 0xaf },   // [06:01] - 8f    |    @{0x40f7}-0x40f8{0x1189 = 0xaf}
            { 0x8a, 0xc5 },   // [06:01] - 90    |    @{0x40fb}-0x40fc{0x118a = 0xc5}
            { 0x8b, 0xd7 },   // [06:01] - 91    |    @{0x40ff}-0x4100{0x118b = 0xd7}
            { 0x8c, 0xe8 },   // [06:01] - 92    |    @{0x4103}-0x4104{0x118c = 0xe8}
            { 0x8d, 0x20 },   // [06:01] - 93    |    @{0x4107}-0x4108{0x118d = 0x20}
            { 0x0c, 0x90 },   // [06:01] - 94    |    @{0x410b}-0x410c{0x110c = 0x90}
            { 0x2b, 0x00 },   // [06:01] - 95    |    @{0x410f}-0x4110{0x112b = 0x00}
            { 0x22, 0x7f },   // [06:01] - 96    |    @{0x4113}-0x4114{0x1122 = 0x7f}
            { 0x23, 0x03 },   // [06:01] - 97    |    @{0x4117}-0x4118{0x1123 = 0x03}
            { 0x11, 0x01 },   // [06:01] - 98    |    @{0x411b}-0x411c{0x1100 = 0x01}
            { 0x0c, 0xd0 },   // [06:01] - 99    |    @{0x411f}-0x4120{0x110c = 0xd0}
            { 0x64, 0xff },   // [06:01] - 9a    |    @{0x4123}-0x4124{0x1164 = 0xff}
            { 0x0d, 0x41 },   // [06:01] - 9b    |    @{0x4127}-0x4128{0x110d = 0x41}
            { 0x14, 0x41 },   // [06:01] - 9c    |    @{0x412b}-0x412c{0x1114 = 0x41}
            { 0x0e, 0xcd },   // [06:01] - 9d    |    @{0x412f}-0x4130{0x110e = 0xcd}
            { 0xac, 0xbf },   // [06:01] - 9e    |    @{0x4133}-0x4134{0x11ac = 0xbf}
            { 0x8e, 0x00 },   // [06:01] - 9f    |    @{0x4137}-0x4138{0x118e = 0x00}
            { 0x0c, 0xd0 },   // [06:01] - a0    |    @{0x413b}-0x413c{0x110c = 0xd0}
        };

        /* These values were taken from usbsnoop */
        private readonly byte[,] bridge_start_ov772x_vga = new byte[,]{
            {0x1c, 0x00 },         /*  VGA [0c:00] - 33      |    @{0x7a35}-0x7a36{0x131c = 0x00} */
            {0x1d, 0x40 },         /*  VGA [0c:00] - 34      |    @{0x7a39}-0x7a3a{0x131d = 0x40} */
            {0x1d, 0x02 },         /*  VGA [0c:00] - 35      |    @{0x7a3d}-0x7a3e{0x131d = 0x02} */
            {0x1d, 0x00 },         /*  VGA [0c:00] - 36      |    @{0x7a41}-0x7a42{0x131d = 0x00} */
            {0x1d, 0x02 },         /*  VGA [0c:00] - 37      |    @{0x7a46}-0x7a47{0x131d = 0x02} */
            {0x1d, 0x58 },         /*  VGA [0c:00] - 38      |    @{0x7a4a}-0x7a4b{0x131d = 0x58} */
            {0x1d, 0x00 },         /*  VGA [0c:00] - 39      |    @{0x7a4e}-0x7a4f{0x131d = 0x00} */

            {0xc0, 0x50 },         /*  VGA [0c:01] - 1be     |    @{0x7e2f}-0x7e30{0x1500 = 0x50} */
            {0xc1, 0x3c }          /*  VGA [0c:01] - 1bf     |    @{0x7e33}-0x7e34{0x1501 = 0x3c} */
        };

        /* These values were taken from usbsnoop */
        private readonly byte[,] sensor_start_ov772x_vga = new byte[,]{
            { 0x12, 0x00 },	 /* VGA [06:01] - 2b9     |    @{0x4f47}-0x4f48{0x1212 = 0x00} */

            { 0x17, 0x26 },	 /* VGA [06:01] - 2ba     |    @{0x4f4b}-0x4f4c{0x1117 = 0x26} */
            { 0x18, 0xa0 },	 /* VGA [06:01] - 2bb     |    @{0x4f4f}-0x4f50{0x1118 = 0xa0} */
            { 0x19, 0x07 },	 /* VGA [06:01] - 2bc     |    @{0x4f53}-0x4f54{0x1119 = 0x07} */
            { 0x1a, 0xf0 },	 /* VGA [06:01] - 2bd     |    @{0x4f57}-0x4f58{0x111a = 0xf0} */
            { 0x29, 0xa0 },	 /* VGA [06:01] - 2be     |    @{0x4f5b}-0x4f5c{0x1129 = 0xa0} */
            { 0x2c, 0xf0 },	 /* VGA [06:01] - 2bf     |    @{0x4f5f}-0x4f60{0x112c = 0xf0} */
            { 0x65, 0x20 }	 /* VGA [06:01] - 2c0     |    @{0x4f63}-0x4f64{0x1165 = 0x20} */
        };

        /// <summary>
        /// QVGA bridge start rows, applied by Init after ov534_init. They write the same registers
        /// in the same order as the VGA start table (0x1c, a run of 0x1d, then 0xc0 and 0xc1) and
        /// differ only in values.
        /// </summary>
        private readonly byte[,] bridge_start_ov772x_qvga = new byte[,] {
            { 0x1c, 0x00 },	/* QVGA [0c:00] - 13    |      @{0x21db}-0x21dc{0x131c = 0x00} */
            { 0x1d, 0x40 },	/* QVGA [0c:00] - 14    |      @{0x21df}-0x21e0{0x131d = 0x40} */
            { 0x1d, 0x02 },	/* QVGA [0c:00] - 15    |      @{0x21e3}-0x21e4{0x131d = 0x02} */
            { 0x1d, 0x00 },	/* QVGA [0c:00] - 16    |      @{0x21e7}-0x21e8{0x131d = 0x00} */
            { 0x1d, 0x01 },	/* QVGA [0c:00] - 17    |      @{0x21ec}-0x21ed{0x131d = 0x01} */
            { 0x1d, 0x4b },	/* QVGA [0c:00] - 18    |      @{0x21f0}-0x21f1{0x131d = 0x4b} */
            { 0x1d, 0x00 }, /* QVGA [0c:00] - 19    |      @{0x21f4}-0x21f5{0x131d = 0x00} */

            { 0xc0, 0x28 }, /* QVGA [0c:01] - f2    |      @{0x25d5}-0x25d6{0x1500 = 0x28} */
            { 0xc1, 0x1e }	/* QVGA [0c:01] - f3    |      @{0x25d9}-0x25da{0x1501 = 0x1e} */
        };

        /// <summary>
        /// QVGA sensor start rows: the same registers and order as sensor_start_ov772x_vga (0x12,
        /// 0x17–0x1a, 0x29, 0x2c, 0x65) with different values.
        /// </summary>
        private readonly byte[,] sensor_start_ov772x_qvga = new byte[,] {
            { 0x12, 0x40 },	/* QVGA [06:01] - 1e8    |      @{0x2b9f}-0x2ba0{0x1212 = 0x40} */

            { 0x17, 0x3f },	/* QVGA [06:01] - 1e9    |      @{0x2ba3}-0x2ba4{0x1117 = 0x3f} */
            { 0x18, 0x50 },	/* QVGA [06:01] - 1ea    |      @{0x2ba7}-0x2ba8{0x1118 = 0x50} */
            { 0x19, 0x03 },	/* QVGA [06:01] - 1eb    |      @{0x2bab}-0x2bac{0x1119 = 0x03} */
            { 0x1a, 0x78 },	/* QVGA [06:01] - 1ec    |      @{0x2baf}-0x2bb0{0x111a = 0x78} */
            { 0x29, 0x50 },	/* QVGA [06:01] - 1ed    |      @{0x2bb3}-0x2bb4{0x1129 = 0x50} */
            { 0x2c, 0x78 },	/* QVGA [06:01] - 1ee    |      @{0x2bb7}-0x2bb8{0x112c = 0x78} */
            { 0x65, 0x2f }	/* QVGA [06:01] - 1ef    |      @{0x2bbb}-0x2bbc{0x1165 = 0x2f} */
        };

        /// <summary>
        /// Bridge table for the raw path, which Init runs without ov534_init, so it carries its own
        /// setup. The first row repeats ov534_init's 0xe7 = 0x3a write, and four writes to
        /// OV534_REG_ADDRESS end at 0x42, the address ov534_init uses, before sccb_w_array sends
        /// any sensor rows.
        /// </summary>
        private readonly byte[,] alt_bridge_init_ov772x = new byte[,] {
            {0xe7, 0x3a},
	        {OV534_REG_ADDRESS, 0x60},	/*sensor address, write*/
            {OV534_REG_ADDRESS, 0x60},
            {OV534_REG_ADDRESS, 0x60},
            {OV534_REG_ADDRESS, 0x42},
	        {0xc2, 0x0c},
	        {0x88, 0xf8},
	        {0xc3, 0x69},
	        {0x89, 0xff},
	        {0x76, 0x03},
	        {0x92, 0x01},
	        {0x93, 0x18},
	        {0x94, 0x10},
	        {0x95, 0x10},
	        {0xe2, 0x00},
	        {0xe7, 0x3e},
	        {0x1c, 0x0a},
	        {0x1d, 0x08},
	        {0x1d, 0x0e},
	        {0x96, 0x00},
	        {0x97, 0x20},
	        {0x97, 0x20},
	        {0x97, 0x20},
	        {0x97, 0x0a},
	        {0x97, 0x3f},
	        {0x97, 0x4a},
	        {0x97, 0x20},
	        {0x97, 0x15},
	        {0x97, 0x0b},
	        {0x8e, 0x40},
	        {0x1f, 0x81},
	        {0xc0, 0x50},
	        {0xc1, 0x3c},
	        {0xc2, 0x01},
	        {0xc3, 0x01},
	        {0x50, 0x89},
	        {0x88, 0x08},
	        {0x8d, 0x00},
	        {0x8e, 0x00},
	        {0x1c, 0x00},
	        {0x1d, 0x00},
	        {0x1d, 0x02},
	        {0x1d, 0x00},
	        {0x1d, 0x01},
	        {0x1d, 0x2c},
	        {0x1d, 0x00},
	        {0x34, 0x05},
	        {0xe3, 0x04},
	        {0x89, 0x00},
	        {0x76, 0x00},
	        {0xe7, 0x2e},
	        {0x31, 0xf9},
	        {0x25, 0x42},
	        {0x21, 0xf0},
	        {0xe5, 0x04},
        };

        /// <summary>
        /// Sensor table for the raw path; as with the other sensor tables, its writes to 0x11, 0x0d
        /// and 0x13 are overwritten later in Init by set_frame_rate and setautogain_77.
        /// </summary>
        private readonly byte[,] alt_sensor_init_ov772x = new byte[,] {
            { 0x12, 0x80 },
	        { 0x3d, 0x00 },
	        { 0x12, 0x01 },
	        { 0x11, 0x01 },
	        { 0x14, 0x40 },
	        { 0x15, 0x00 },
            { 0x64, 0x87 },
	        { 0x66, 0x00 },
	        { 0x67, 0x03 },
	        { 0x17, 0x26 },
	        { 0x18, 0xa0 },
	        { 0x19, 0x07 },
	        { 0x1a, 0xf0 },
	        { 0x29, 0xa0 },
	        { 0x2a, 0x00 },
	        { 0x2c, 0xf0 },
	        { 0x20, 0x10 },
	        { 0x4e, 0x0f },
	        { 0x3e, 0xf3 },
	        { 0x0d, 0x41 },
	        { 0x32, 0x00 },
	        { 0x13, 0xf0 },
	        { 0x22, 0x7f },
	        { 0x23, 0x03 },
	        { 0x24, 0x40 },
	        { 0x25, 0x30 },
	        { 0x26, 0xa1 },
	        { 0x2a, 0x00 },
	        { 0x2b, 0x00 },
	        { 0x13, 0xf7 },
	        { 0x0c, 0xc0 },
	        { 0xa6, 0x41 },
	        { 0xa9, 0x00 },
	        { 0x11, 0x00 },
	        { 0x0d, 0x41 }
           };

        /// <summary>
        /// Changing a field has no effect on the camera until its set method runs. Fields written
        /// straight to a register (brightness, contrast, redblc, blueblc, hue, sharpness) keep only
        /// their low 8 bits. satur and lightfreq reach the sensor only through setsatur and
        /// setfreq, which Init does not call.
        /// </summary>
        public ushort brightness = BRIGHTNESS_77_DEF;
        public ushort contrast = CONTRAST_77_DEF;
        public ushort gain = GAIN_DEF;
        public ushort exposure = EXPO_77_DEF;
        public ushort redblc = RED_BALANCE_DEF;
        public ushort blueblc = BLUE_BALANCE_DEF;
        public ushort hue = HUE_DEF;
        /// <summary>
        /// Besides being sent by setautogain_77 and setawb, autogain also decides the order in
        /// which Init sends the controls.
        /// </summary>
        public bool autogain = true;
        public bool awb = true;
        public ushort sharpness = SHARPNESS_77_DEF;
        public ushort hflip = HFLIP_DEF;
        public ushort vflip = VFLIP_DEF;
        /// <summary>
        /// Used as a row index into setsatur's five-row table, so only 0–4 are valid; any other
        /// value makes the array access throw.
        /// </summary>
        public ushort satur = SATUR_DEF;
        public ushort lightfreq = FREQ_DEF;
        /// <summary>
        /// Set by Init: true only on the VGA path with prefereRAW.
        /// </summary>
        private bool isRAW;

        public bool IsRAW
        {
            get
            { return isRAW; }
        }

        /* control defaults */
        public const ushort BRIGHTNESS_77_DEF = 20;
        public const ushort CONTRAST_77_DEF = 37;
        public const ushort GAIN_DEF = 20;
        public const ushort EXPO_77_DEF = 120;
        public const ushort RED_BALANCE_DEF = 128;
        public const ushort BLUE_BALANCE_DEF = 128;
        public const ushort HUE_DEF = 143;
        public const ushort AUTOGAIN_77_DEF = 0;
        public const ushort AWB_DEF = 0;
        public const ushort SHARPNESS_77_DEF = 0;
        public const ushort HFLIP_DEF = 0;
        public const ushort VFLIP_DEF = 0;
        public const ushort SATUR_DEF = 2;
        public const ushort FREQ_DEF = 0;

        /// <summary>
        /// Sends one byte with a vendor OUT control request: request 1, value 0, index = register
        /// number. val is cut to a byte, so 0x1F4 is written as 0xF4. A failed transfer throws.
        /// </summary>
        private void ov534_reg_write(WinUsb.WinUsbDevice udev, ushort reg, ushort val)
        {
            byte v = (byte)val;

            if (!udev.Do_Control_Transfer_SingleByte(
                1,
                USB_RECIP_DEVICE | USB_TYPE_VENDOR | USB_DIR_OUT,
                0,
                reg,
                ref v))
            {
                throw new Exception("write failed");
            }
        }

        /// <summary>
        /// Same request with IN direction; the returned byte is widened, so the result is always in
        /// 0–255.
        /// </summary>
        private ushort ov534_reg_read(WinUsb.WinUsbDevice udev, ushort reg)
        {
            byte v = 0;
            if (!udev.Do_Control_Transfer_SingleByte(
                1,
                USB_RECIP_DEVICE | USB_TYPE_VENDOR | USB_DIR_IN,
                0,
                reg,
                ref v))
            {
                throw new Exception("read failed");
            }

            return v;
        }

        /* LED control */
        public void ov534_set_led(WinUsb.WinUsbDevice gspca_dev, int status)
        {
            // Read-modify-write on bridge registers 0x21 and 0x23 keeps their other bits. Bit 7 of
            // 0x21 is set first. Bit 7 of 0x23 is then set for a positive status and cleared
            // otherwise, and bit 7 of 0x21 is cleared again only when turning off. For example,
            // 0x23 reading 0x15 becomes 0x95 for status 1.
            ushort data;

            data = ov534_reg_read(gspca_dev, 0x21);
            data |= 0x80;
            ov534_reg_write(gspca_dev, 0x21, data);

            data = ov534_reg_read(gspca_dev, 0x23);
            if (status > 0)
                data |= 0x80;
            else
                data &= 0x7f;

            ov534_reg_write(gspca_dev, 0x23, data);
 
            if (status <= 0) {
                data = ov534_reg_read(gspca_dev, 0x21);
                data &= 0x7f;
                ov534_reg_write(gspca_dev, 0x21, data);
            }
        }

        /// <summary>
        /// Polls bridge status up to five times with no delay between reads. 0x00 returns true,
        /// 0x04 returns false, 0x03 reads again, and any other value throws with the attempt
        /// number. Five 0x03 reads in a row give false, which every caller turns into an exception.
        /// </summary>
        private bool sccb_check_status(WinUsb.WinUsbDevice udev)
        {
            for (int i = 0; i < 5; i++)
            {
                ushort data = ov534_reg_read(udev, OV534_REG_STATUS);
                switch (data & 0xFF)
                {
                    case 0x00:
                        return true;
                    case 0x04:
                        return false;
                    case 0x03:
                        break;
                    default:
                        throw new Exception(String.Format("sccb status 0x{0:X}, attempt {1}/5\n", data, i + 1));
                }
            }

            return false;
        }

        /// <summary>
        /// The register number and data must be in 0xf2 and 0xf3 before the operation byte is
        /// written, since that write starts the access; any status other than success throws.
        /// </summary>
        private void sccb_reg_write(WinUsb.WinUsbDevice udev, ushort reg, ushort val)
        {
            ov534_reg_write(udev, OV534_REG_SUBADDR, reg);
            ov534_reg_write(udev, OV534_REG_WRITE, val);
            ov534_reg_write(udev, OV534_REG_OPERATION, OV534_OP_WRITE_3);

            if (!sccb_check_status(udev))
                 throw new Exception("sccb_reg_write failed");
        }

        /// <summary>
        /// A read takes two accesses: WRITE_2 sends the register number, then READ_2 fetches its
        /// value into 0xf4. Each is checked before the next step, and 0xf4 is read only after both
        /// succeed.
        /// </summary>
        private ushort sccb_reg_read(WinUsb.WinUsbDevice gspca_dev, ushort reg)
        {
            ov534_reg_write(gspca_dev, OV534_REG_SUBADDR, reg);
            ov534_reg_write(gspca_dev, OV534_REG_OPERATION, OV534_OP_WRITE_2);

            if (!sccb_check_status(gspca_dev))
                throw new Exception("sccb_reg_read failed 1");

            ov534_reg_write(gspca_dev, OV534_REG_OPERATION, OV534_OP_READ_2);
            if (!sccb_check_status(gspca_dev))
                throw new Exception("sccb_reg_read failed 2");

            return ov534_reg_read(gspca_dev, OV534_REG_READ);
        }

        /// <summary>
        /// Writes 0x00 to bridge register 0xe0, where ov534_init and sd_stopN leave 0x09.
        /// </summary>
        public void sd_start(WinUsb.WinUsbDevice gspca_dev, bool isQVGA)
        {
            ov534_reg_write(gspca_dev, 0xe0, 0x00);
        }

        /// <summary>
        /// Puts back the 0x09 that ov534_init ends with in bridge register 0xe0, then turns the LED
        /// off.
        /// </summary>
        public void sd_stopN(WinUsb.WinUsbDevice gspca_dev)
        {
            ov534_reg_write(gspca_dev, 0xe0, 0x09);
            ov534_set_led(gspca_dev, 0);
        }

        /// <summary>
        /// Written as-is to sensor register 0x9b; setcontrast_77 does the same for 0x9c.
        /// </summary>
        public void setbrightness_77(WinUsb.WinUsbDevice gspca_dev)
        {
            sccb_reg_write(gspca_dev, 0x9b, brightness);
        }

        public void setcontrast_77(WinUsb.WinUsbDevice gspca_dev)
        {
            sccb_reg_write(gspca_dev, 0x9c, contrast);
        }

        /// <summary>
        /// Bits 4–5 of gain decide which high bits are filled in above the low nibble, which is
        /// kept; bits above 5 are dropped. The default 20 (0x14) has 0x10 there, so nibble 0x04
        /// becomes 0x34; 0x2A gives 0x0A | 0x70 = 0x7A; 0x3F gives 0xFF.
        /// </summary>
        public void setgain(WinUsb.WinUsbDevice gspca_dev)
        {
            ushort v = gain;
            switch (v & 0x30)
            {
                case 0x00:
                    v &= 0x0F;
                    break;
                case 0x10:
                    v &= 0x0F;
                    v |= 0x30;
                    break;
                case 0x20:
                    v &= 0x0F;
                    v |= 0x70;
                    break;
                case 0x30:
                    v &= 0x0F;
                    v |= 0xF0;
                    break;
            }

            sccb_reg_write(gspca_dev, 0x00, v);
        }

        /// <summary>
        /// Splits exposure across two sensor registers: bits 7 and up go to 0x08, and bits 0–6
        /// shifted left one place go to 0x10. The default 120 gives 0x00 and 0xF0; 300 gives 0x02
        /// and 0x58.
        /// </summary>
        public void setexposure_77(WinUsb.WinUsbDevice gspca_dev)
        {
            ushort v = exposure;

            sccb_reg_write(gspca_dev, 0x08, (ushort)(((v) >> 7) & 0xff));
            sccb_reg_write(gspca_dev, 0x10, (ushort)(((v) << 1) & 0xff));
        }

        /// <summary>
        /// Written as-is to sensor register 0x43, cut to a byte.
        /// </summary>
        public void setredblc(WinUsb.WinUsbDevice gspca_dev)
        {
            sccb_reg_write(gspca_dev, 0x43, redblc);
        }

        /// <summary>
        /// Sensor register 0x42 is also changed by setfreq, which sets or clears its bit 0 when
        /// lightfreq is nonzero; calling this afterwards replaces that bit with bit 0 of blueblc.
        /// </summary>
        public void setblueblc(WinUsb.WinUsbDevice gspca_dev)
        {
            sccb_reg_write(gspca_dev, 0x42, blueblc);
        }

        public void sethue(WinUsb.WinUsbDevice gspca_dev)
        {
            sccb_reg_write(gspca_dev, 0x01, hue);
        }

        /// <summary>
        /// Register 0x13 is overwritten whole with 0xf7 or 0xf0, while only the low two bits of
        /// 0x64 change (0x84 becomes 0x87 when on, 0x87 becomes 0x84 when off). Both 0x13 values
        /// have bit 0x20 set, so this undoes the cleared bit that lightfreq 0 leaves in setfreq;
        /// their order matters when both are used.
        /// </summary>
        public void setautogain_77(WinUsb.WinUsbDevice gspca_dev)
        {
            if (autogain)
            {
                sccb_reg_write(gspca_dev, 0x13, 0xf7);
                sccb_reg_write(gspca_dev, 0x64, (ushort)(sccb_reg_read(gspca_dev, 0x64) | 0x03));
            }
            else
            {
                sccb_reg_write(gspca_dev, 0x13, 0xf0);
                sccb_reg_write(gspca_dev, 0x64, (ushort)(sccb_reg_read(gspca_dev, 0x64) & 0xfc));
            }
        }

        /* AWB: 1 = AWB enabled, 0 = AWB disabled */
        public void setawb(WinUsb.WinUsbDevice gspca_dev)
        {
            // Replaces sensor register 0x63 as a whole; 0xaa is also what sensor_init_ov772x
            // leaves there.
            if (awb)
            {
                sccb_reg_write(gspca_dev, 0x63, 0xe0);
            }
            else
            {
                sccb_reg_write(gspca_dev, 0x63, 0xaa);
            }
        }

        /// <summary>
        /// The same byte goes to both 0x91 and 0x8e.
        /// </summary>
        public void setsharpness_77(WinUsb.WinUsbDevice gspca_dev)
        {
            ushort v = sharpness;

            sccb_reg_write(gspca_dev, 0x91, v);
            sccb_reg_write(gspca_dev, 0x8e, v);
        }

        /// <summary>
        /// Writes 0 to 0x8f, 0x90, 0x92 and 0x93. None of these is written by setsharpness_77, so
        /// running this after it, as Init does, leaves the sharpness registers as set.
        /// </summary>
        public void turn_off_edge_enhancement(WinUsb.WinUsbDevice gspca_dev)
        {
            /* Turn off edge enhancement     */
            /* This is to ensure image       */
            /* quality under high ISO        */ 
            ushort v = 0;

            sccb_reg_write(gspca_dev, 0x8f, v);
            sccb_reg_write(gspca_dev, 0x90, v);
            sccb_reg_write(gspca_dev, 0x92, v);
            sccb_reg_write(gspca_dev, 0x93, v);
        }

        /// <summary>
        /// hflip 0 sets bit 0x40 of sensor register 0x0c and any other value clears it; the
        /// read-modify-write keeps setvflip's bit 0x80. For example, 0xd0 read with hflip 1 is
        /// written back as 0x90.
        /// </summary>
        public void sethflip(WinUsb.WinUsbDevice gspca_dev)
        {
            if (hflip == 0) 
            {
                sccb_reg_write(gspca_dev, 0x0c, (ushort)(sccb_reg_read(gspca_dev, 0x0c) | 0x40));
            }
            else 
            {
                sccb_reg_write(gspca_dev, 0x0c, (ushort)(sccb_reg_read(gspca_dev, 0x0c) & ~0x40));
            }
        }

        /// <summary>
        /// Same pattern as sethflip, on bit 0x80 of the shared register 0x0c.
        /// </summary>
        public void setvflip(WinUsb.WinUsbDevice gspca_dev)
        {
            if (vflip == 0) 
            {
                sccb_reg_write(gspca_dev, 0x0c, (ushort)(sccb_reg_read(gspca_dev, 0x0c) | 0x80));
            }
            else 
            {
                sccb_reg_write(gspca_dev, 0x0c, (ushort)(sccb_reg_read(gspca_dev, 0x0c) & ~0x80));
            }
        }

        /// <summary>
        /// Sends the table row chosen by satur to sensor registers 0x4f–0x54 and 0x58, then
        /// rewrites 0x41 with the value just read from it.
        /// </summary>
        public void setsatur(WinUsb.WinUsbDevice gspca_dev)
        {
	        ushort	uv, save_uv, sign;
	        byte[,] v = new byte[,]{
                {20, 0x38},		/*  0: Saturation 40% = 20+20 (done) */
                {30, 0x54},		/*  1: Saturation 60% = 30+24 (done) */
                {40, 0x70},		/*  2: Saturation 80% = 40+28 (done) */
                {50, 0x8c},		/*  3: Saturation 100% = 50+32 (done) */
                {72, 0x90}		    /*  4: Saturation 140% = 40+50 (done) */
            };
    
            uv = v[satur, 0];
            save_uv = v[satur, 1];
            // For the default satur 2, uv = 40 and save_uv = 0x70 (112), so sign = 152 (0x98),
            // which goes to 0x4f, 0x50 and 0x54.
            sign = (ushort)(uv + save_uv);
		    
            //The global saturation control Must be set first.
            sccb_reg_write(gspca_dev, 0x4f, sign);
            sccb_reg_write(gspca_dev, 0x50, sign);
            sccb_reg_write(gspca_dev, 0x51, 0x00);
            sccb_reg_write(gspca_dev, 0x52, uv);
            sccb_reg_write(gspca_dev, 0x53, save_uv);
            sccb_reg_write(gspca_dev, 0x54, sign);
            sccb_reg_write(gspca_dev, 0x58, 0x1a);
            // uv is reused to hold the value read from 0x41; it is written back after the 0xff = 0
            // write, the same read-then-clear pattern sccb_w_array uses for 0xff rows.
            uv = sccb_reg_read(gspca_dev, 0x41);  //Read UVADJ0 OmniVision Advanced Control UVADJ0 (Encoding)
            sccb_reg_write(gspca_dev, 0xff, 0x00);
            sccb_reg_write(gspca_dev, 0x41, uv);
        }

        /// <summary>
        /// Bit 0x20 of sensor register 0x13 is cleared for lightfreq 0 and set otherwise. Only when
        /// it is set does the method go on to bit 0 of 0x42. For example, 0x13 reading 0xf7 with
        /// lightfreq 0 is written back as 0xd7.
        /// </summary>
        public void setfreq(WinUsb.WinUsbDevice gspca_dev)
        {
            ushort v = sccb_reg_read(gspca_dev, 0x13);

            // Each sensor read in this method is followed by a write of 0 to 0xff before the
            // write-back, as in setsatur.
            sccb_reg_write(gspca_dev, 0xff, 0x00);

            if (lightfreq == 0)
            {
                sccb_reg_write(gspca_dev, 0x13, (ushort)(v & ~0x20));
                return;
            }
            else
            {
                sccb_reg_write(gspca_dev, 0x13, (ushort)(v | 0x20));


                // For lightfreq 1 bit 0 is set (0x7e becomes 0x7f); for any other nonzero value it
                // is cleared (0x7f becomes 0x7e).
                v = sccb_reg_read(gspca_dev, 0x42);
                sccb_reg_write(gspca_dev, 0xff, 0x00);
                if (lightfreq == 1)
                    v |= 0x01;
                else
                    v &= 0xfe;

                sccb_reg_write(gspca_dev, 0x42, v);
            }
            return;
        }

        /// <summary>
        /// Writes every {register, value} row to the bridge in order. length counts down to 0 while
        /// ui walks the rows, so an empty table writes nothing.
        /// </summary>
        private void reg_w_array(WinUsb.WinUsbDevice gspca_dev, byte[,] data)
        {
            int length = data.GetLength(0);
            int ui = 0;
            for (; --length >= 0; ui++)
            {
                ov534_reg_write(gspca_dev, data[ui, 0], data[ui, 1]);
            }
        }

        /// <summary>
        /// Sends rows to the sensor in order. A row whose register is 0xff is not written; instead
        /// the sensor register named in its second byte is read, the value discarded, and 0 written
        /// to 0xff.
        /// </summary>
        private void sccb_w_array(WinUsb.WinUsbDevice gspca_dev, byte[,] data)
        {
            int length = data.GetLength(0);
            int ui = 0;
	        while (--length >= 0)
            {
                if (data[ui, 0] != 0xff)
                {
                    sccb_reg_write(gspca_dev, data[ui,0], data[ui, 1]);
                }
                else
                {
                    sccb_reg_read(gspca_dev, data[ui, 1]);
                    sccb_reg_write(gspca_dev, 0xff, 0x00);
                }

                ui++;
            }
        }

        /* this function is called at probe time */
        private void ov534_init(WinUsb.WinUsbDevice gspca_dev)
        {
            // devid is built from the second read of each of sensor registers 0x0a and 0x0b, with
            // 0x0a as the high byte: reads of 0x12 and 0x34 give 0x1234.
            int devid;
            const byte sensor_address = 0x42;

            // These bridge writes and the sensor address must come before any sccb access, since
            // the sccb helpers never set OV534_REG_ADDRESS themselves.
            ov534_reg_write(gspca_dev, 0xe7, 0x3a);
            ov534_reg_write(gspca_dev, 0xe0, 0x08);

	        /* initialize the sensor address */
	        ov534_reg_write(gspca_dev, OV534_REG_ADDRESS, sensor_address);

	        /* reset OV772x sensor */
	        sccb_reg_write(gspca_dev, 0x12, 0x80);

	        /* wait for it to initialize */
	        sccb_reg_read(gspca_dev, 0x0a);

	        /* read out OV772x sensor ID */
            devid = sccb_reg_read(gspca_dev, 0x0a) << 8;

            // The first read of 0x0b is discarded, like the first read of 0x0a above.
            sccb_reg_read(gspca_dev, 0x0b);
            devid |= sccb_reg_read(gspca_dev, 0x0b);

            // The bridge table is written only after the sensor reset and ID reads.
            reg_w_array(gspca_dev, bridge_init_ov772x);

            // The LED is on only while the sensor table is sent; afterwards 0xe0 gets 0x09 and the
            // LED goes off.
            ov534_set_led(gspca_dev, 1);
            sccb_w_array(gspca_dev, sensor_init_ov772x);
            ov534_reg_write(gspca_dev, 0xe0, 0x09);
            ov534_set_led(gspca_dev, 0);
        }

        /// <summary>
        /// Three paths. QVGA runs ov534_init, then the QVGA start tables, and ignores prefereRAW.
        /// VGA with prefereRAW skips ov534_init and sends the alt tables. Plain VGA runs
        /// ov534_init, then the VGA start tables. Every path then sets the frame rate and sends the
        /// controls.
        /// </summary>
        public void Init(WinUsb.WinUsbDevice gspca_dev,int frame_rate, bool isQVGA, bool prefereRAW)
        {
            if (isQVGA)
            {
                ov534_init(gspca_dev);
                //sd_start_QVGA
                reg_w_array(gspca_dev, bridge_start_ov772x_qvga);
                sccb_w_array(gspca_dev, sensor_start_ov772x_qvga);

                isRAW = false;
            }
            else 
            {
                // prefereRAW is checked only when isQVGA is false.
                if (prefereRAW)
                {
                    //sd_start_RAW

                    reg_w_array(gspca_dev, alt_bridge_init_ov772x);
                    sccb_w_array(gspca_dev, alt_sensor_init_ov772x);

                    isRAW = true;
                }
                else
                {
                    //sd_start_VGA
                    ov534_init(gspca_dev);

                    reg_w_array(gspca_dev, bridge_start_ov772x_vga);
                    sccb_w_array(gspca_dev, sensor_start_ov772x_vga);

                    isRAW = false;
                }
            }

            // Runs after the tables so its values for 0x11 and 0x0d replace theirs; isQVGA picks
            // the rate table, so the raw path uses the VGA rates.
            set_frame_rate(gspca_dev, frame_rate, isQVGA);

	        // With autogain on, the manual values go first and automatic gain and white balance
	        // are enabled last. With it off, both are disabled first and the manual values follow.
	        if (autogain) {
		        setgain(gspca_dev);
		        setredblc(gspca_dev);
                setblueblc(gspca_dev);
		        sethue(gspca_dev);
		        setexposure_77(gspca_dev);
		        setbrightness_77(gspca_dev);
		        setcontrast_77(gspca_dev);
		        setautogain_77(gspca_dev);
		        setawb(gspca_dev);
	        }
	        else {
		        setautogain_77(gspca_dev);
                setawb(gspca_dev);
		        setgain(gspca_dev);
		        setredblc(gspca_dev);
		        setblueblc(gspca_dev);
		        sethue(gspca_dev);
		        setexposure_77(gspca_dev);
		        setbrightness_77(gspca_dev);
                setcontrast_77(gspca_dev);
            }

	        // Sent on every path after the gain group; setvflip and sethflip both
	        // read-modify-write register 0x0c, each keeping the other's bit.
	        setsharpness_77(gspca_dev);
	        setvflip(gspca_dev);
	        sethflip(gspca_dev);
            turn_off_edge_enhancement(gspca_dev);
        }

        /// <summary>
        /// Picks the first row, in descending fps order, whose fps is at or below frame_rate. VGA
        /// at 45 selects the 40 row (0x02, 0xc1, 0x04) and 200 selects the top row. QVGA at 20
        /// matches nothing and falls back to the last, 30 fps row.
        /// </summary>
        private void set_frame_rate(WinUsb.WinUsbDevice gspca_dev, int frame_rate, bool isQVGA)
        {
            // VGA table; rows must stay in descending fps order for the first-match search.
            rate_s[] rate_1 = new rate_s[]{
            new rate_s(75, 0x01, 0x81, 0x02),
            new rate_s(60, 0x01, 0xc1, 0x04),
            new rate_s(50, 0x01, 0x41, 0x02),
            new rate_s(40, 0x02, 0xc1, 0x04),
            new rate_s(30, 0x04, 0x81, 0x02),
            new rate_s(25, 0x03, 0x41, 0x02),
            new rate_s(15, 0x03, 0x41, 0x04)};

            // QVGA table, used when isQVGA is true; also descending.
            rate_s[] rate_low = new rate_s[]{
            new rate_s(125, 0x02, 0x81, 0x02),
            new rate_s(100, 0x02, 0xc1, 0x04),
            new rate_s(75, 0x03, 0xc1, 0x04),
            new rate_s(60, 0x04, 0xc1, 0x04),
            new rate_s(50, 0x02, 0x41, 0x04),
            new rate_s(40, 0x03, 0x41, 0x04),
            new rate_s(30, 0x04, 0x41, 0x04)};

            rate_s[] rate;

            if (!isQVGA)
                rate = rate_1;
            else
                rate = rate_low;

            // Fallback when frame_rate is below every row: the slowest entry.
            int j = rate.Length - 1;

            // Scans from the fastest row, and break keeps the first match.
            for (int i = 0; i < rate.Length; i++)
            {
                if (frame_rate >= rate[i].fps)
                {
                    j = i;
                    break;
                }
            }
  
            // Two sensor writes, then one bridge write, all taken from the same row.
            sccb_reg_write(gspca_dev,0x11, rate[j].r11);
            sccb_reg_write(gspca_dev,0x0d, rate[j].r0d);
            ov534_reg_write(gspca_dev,0xe5, rate[j].re5);
        }
    }
}
