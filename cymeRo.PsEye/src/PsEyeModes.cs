/*
 * Defines the fixed set of PS Eye capture modes as shared VideoMode values: YUYV at QVGA for seven
 * frame rates and GRBG Bayer at VGA for seven more. Each is built by one helper from a format, a
 * resolution and an integer frame rate. The All sequence gathers the fourteen modes, so callers
 * can offer or match them without naming each field.
 */
using System.Collections.Generic;
using cymeRo.Base.VideoSource;

namespace cymeRo.PsEye
{
    static class PsEyeModes
    {
        /// <summary>
        /// Wraps a single ChannelDescriptor for the given format and resolution into a VideoMode,
        /// so changing how a mode is built happens here once.
        /// </summary>
        static VideoMode PsEyeMode( VideoFormat format, VideoResolution resolution, int framesPerSecond )
        {
            return new VideoMode( framesPerSecond, new ChannelDescriptor(format, resolution) );
        }

        public readonly static VideoMode Yuyv320x240at30  = PsEyeMode( VideoFormat.Yuyv, VideoResolution.QVGA,  30 );
        public readonly static VideoMode Yuyv320x240at37_5= PsEyeMode( VideoFormat.Yuyv, VideoResolution.QVGA,  37 );
        public readonly static VideoMode Yuyv320x240at50  = PsEyeMode( VideoFormat.Yuyv, VideoResolution.QVGA,  50 );
        public readonly static VideoMode Yuyv320x240at60  = PsEyeMode( VideoFormat.Yuyv, VideoResolution.QVGA,  60 );
        public readonly static VideoMode Yuyv320x240at75  = PsEyeMode( VideoFormat.Yuyv, VideoResolution.QVGA,  75 );
        public readonly static VideoMode Yuyv320x240at100 = PsEyeMode( VideoFormat.Yuyv, VideoResolution.QVGA, 100 );
        public readonly static VideoMode Yuyv320x240at125 = PsEyeMode( VideoFormat.Yuyv, VideoResolution.QVGA, 125 );

        public readonly static VideoMode Bayer640x480at15 = PsEyeMode( VideoFormat.BayerGrbg, VideoResolution.VGA,  15 );
        public readonly static VideoMode Bayer640x480at25 = PsEyeMode( VideoFormat.BayerGrbg, VideoResolution.VGA,  25 );
        public readonly static VideoMode Bayer640x480at30 = PsEyeMode( VideoFormat.BayerGrbg, VideoResolution.VGA,  30 );
        public readonly static VideoMode Bayer640x480at40 = PsEyeMode( VideoFormat.BayerGrbg, VideoResolution.VGA,  40 );
        public readonly static VideoMode Bayer640x480at50 = PsEyeMode( VideoFormat.BayerGrbg, VideoResolution.VGA,  50 );
        public readonly static VideoMode Bayer640x480at60 = PsEyeMode( VideoFormat.BayerGrbg, VideoResolution.VGA,  60 );
        public readonly static VideoMode Bayer640x480at75 = PsEyeMode( VideoFormat.BayerGrbg, VideoResolution.VGA,  75 );

        /// <summary>
        /// Static initializers run in textual order, so this array must stay below the fields it
        /// lists; placed above them, it would hold fourteen nulls. Modes are grouped by format,
        /// then by rising frame rate.
        /// </summary>
        public readonly static IEnumerable<VideoMode> All = 
            new[] 
            {
                Yuyv320x240at30,
                Yuyv320x240at37_5,
                Yuyv320x240at50,
                Yuyv320x240at60,
                Yuyv320x240at75,
                Yuyv320x240at100,
                Yuyv320x240at125,
                Bayer640x480at15,
                Bayer640x480at25,
                Bayer640x480at30,
                Bayer640x480at40,
                Bayer640x480at50,
                Bayer640x480at60,
                Bayer640x480at75
            };
    }
}
