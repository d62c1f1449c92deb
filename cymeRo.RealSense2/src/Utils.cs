/*
 * Extension helpers that identify RealSense devices, classify their model and USB link, filter
 * video stream profiles, map formats and write camera info to the trace. Model detection combines
 * case-insensitive name matching with product IDs parsed from hex, and the series and USB checks
 * build on it.
 */
using zalleLixMath;
using cymeRo.Base;
using cymeRo.Base.VideoSource;
using Intel.RealSense;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace cymeRo.RealSense2
{
    static class Utils
    {
        const int PID_USB2 = 0xad6;

        static readonly cytaRia.TraceWriter trace = new cytaRia.TraceWriter(typeof(Utils));
        static readonly string[] knownDeviceModelNames = Enum.GetNames(typeof(KnownDeviceModel));
        /// <summary>
        /// Enum.GetNames and Enum.GetValues both order members by value, so this array stays
        /// index-aligned with knownDeviceModelNames.
        /// </summary>
        static readonly KnownDeviceModel[] knownDeviceModelValues = Enum.GetValues(typeof(KnownDeviceModel)).Cast<KnownDeviceModel>().ToArray();

        /// <summary>
        /// Devices match by reference, or by equal serial number, physical port and parsed firmware
        /// version; a null argument gives false. Two unparsable firmware versions compare equal as
        /// null.
        /// </summary>
        public static bool IsSameDevice(Device device1, Device device2)
        {
            bool ret = false;

            if (device1 != null && device2 != null)
            {
                if (device1 == device2)
                {
                    ret = true;
                }
                else
                {
                    ret = device1.Info[CameraInfo.SerialNumber] == device2.Info[CameraInfo.SerialNumber]
                        && device1.Info[CameraInfo.PhysicalPort] == device2.Info[CameraInfo.PhysicalPort]
                        && device1.TryGetFirmwareVersion() == device2.TryGetFirmwareVersion();
                }
            }

            return ret;
        }

        /// <summary>
        /// Tries to return the model name of the device.
        /// </summary>
        /// <returns>The model name, like "Intel RealSense D435", or <c>null</c> if <paramref name="device"/> is <c>null</c>.</returns>
        public static string GetModelName(this Device device)
            => device?.Info?[CameraInfo.Name];

        /// <summary>
        /// Prefers the serial number and falls back to the physical port only when the serial is
        /// null or empty.
        /// </summary>
        public static string GetDevicePath(this Device device)
        {
            var ret = device.Info[CameraInfo.SerialNumber];
            if (string.IsNullOrEmpty(ret))
            {
                ret = device.Info[CameraInfo.PhysicalPort];
            }

            return ret;
        }

        public static bool IsD400Series(this Device device)
        {
            switch (device.GetKnownDeviceModel())
            {
                case KnownDeviceModel.D415:
                case KnownDeviceModel.D435:
                case KnownDeviceModel.D455:
                    return true;

                case KnownDeviceModel.L515:
                    return false;

                // Unrecognised models are judged by name: " D4" must appear and " L5" must not,
                // case-insensitively.
                default:
                    {
                        var modelName = device.GetModelName();
                        return ModelNameContains(modelName, " D4") && !ModelNameContains(modelName, " L5");
                    }
            }
        }

        /// <summary>
        /// Returns the first model, in value order, whose name appears in the model name or whose
        /// value equals the product ID; a name like "Intel RealSense D435" yields D435, since
        /// "D415" is not its substring. A null product ID never equals a model value.
        /// </summary>
        public static KnownDeviceModel GetKnownDeviceModel(this Device device)
        {
            var modelName = device.GetModelName();
            var productId = device.TryGetProductId();

            for (var i = 0; i < knownDeviceModelValues.Length; ++i)
            {
                var model = knownDeviceModelValues[i];
                // Skips Unknown so it can never be matched by name or by product ID.
                if (model != default(KnownDeviceModel))
                {
                    var searchString = knownDeviceModelNames[i];
                    if (ModelNameContains(modelName, searchString) || productId == (int)model)
                        return model;
                }
            }
            return KnownDeviceModel.Unknown;
        }

        /// <summary>
        /// Any one of three signs is enough: "USB2" in the model name, the USB2 product ID, or a
        /// USB type descriptor starting with "2", such as "2.1". A null descriptor gives false.
        /// </summary>
        public static bool IsConnectedOnUsb2(this Device device)
        {
            var modelName = device.GetModelName();

            if (ModelNameContains(modelName, "USB2"))
            {
                return true;
            }

            if (TryGetProductId(device) == PID_USB2)
            {
                return true;
            }

            if (device.Info[CameraInfo.UsbTypeDescriptor]?.StartsWith("2", StringComparison.InvariantCultureIgnoreCase) ?? false)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null model name makes the lifted comparison false, so callers need no null checks.
        /// </summary>
        static bool ModelNameContains(string modelName, string substr)
            => modelName?.IndexOf(substr, StringComparison.OrdinalIgnoreCase) >= 0;

        static int? TryGetProductId(this Device device)
        {
            var ret = default(int?);

            // Parses hexadecimal, so "0B07" gives the same value as 0xb07; a null or malformed
            // string gives null.
            if (int.TryParse(device.Info[CameraInfo.ProductId], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                ret = value;
            }

            return ret;
        }

        public static Version TryGetFirmwareVersion(this Device device)
        {
            var ret = default(Version);

            if (Version.TryParse(device.Info[CameraInfo.FirmwareVersion], out var value))
            {
                ret = value;
            }

            return ret;
        }

        public static Version TryGetRecommendedFirmwareVersion(this Device device)
        {
            var ret = default(Version);

            if (Version.TryParse(device.Info[CameraInfo.RecommendedFirmwareVersion], out var value))
            {
                ret = value;
            }

            return ret;
        }

        /// <summary>
        /// Stream.Any and Format.Any act as wildcards, and all pixel and framerate bounds are
        /// inclusive: a 640x480 profile (307200 pixels) passes a minTotalPixels of 307200. Profiles
        /// that are not video profiles are dropped.
        /// </summary>
        public static VideoStreamProfile[] FilterVideoStreamProfiles(this Sensor sensor, Stream streamType = Stream.Any, Format format = Format.Any, int minFramerate = 0, int minTotalPixels = 0, int maxTotalPixels = int.MaxValue)
        {
            return sensor.StreamProfiles.Select(sp => sp.As<VideoStreamProfile>())
                .Where(vsp => vsp != null)
                .Select(vsp => new { vsp, totalPixels = vsp.Width * vsp.Height })
                .Where(c => (streamType == Stream.Any || c.vsp.Stream == streamType) && (format == Format.Any || c.vsp.Format == format) && (minFramerate <= c.vsp.Framerate) && (minTotalPixels <= c.totalPixels) && (c.totalPixels <= maxTotalPixels))
                .Select(c => c.vsp)
                .ToArray();
        }

        public static VideoFormat ToVideoFormat(this Format format)
        {
            // Only these four formats are mapped; any other format throws.
            switch (format)
            {
                case Format.Z16: return VideoFormat.Depth;
                case Format.Yuyv: return VideoFormat.Yuyv;
                case Format.Bgr8: return VideoFormat.BitmapBgr24;
                case Format.Rgb8: return VideoFormat.BitmapRgb24;
                default: throw new ArgumentOutOfRangeException(nameof(format));
            }
        }

        public static void WriteAllToTrace(this Intel.RealSense.InfoCollection cameraInfos)
        {
            // Each lookup catches its own exception, so an info the device does not support prints
            // an empty value instead of aborting the dump.
            WriteCameraInfosToTrace(ci => { try { return cameraInfos[ci]; } catch { return null; } });
        }

        public static void WriteAllToTrace(this Intel.RealSense.Sensor.CameraInfos cameraInfos)
        {
            WriteCameraInfosToTrace(ci => { try { return cameraInfos[ci]; } catch { return null; } });
        }

        static void WriteCameraInfosToTrace(Func<CameraInfo, string> getter)
        {
            // Builds one "Name=value" line per CameraInfo member, written together in a single
            // trace call.
            var lines = Enum.GetValues(typeof(CameraInfo)).Cast<CameraInfo>().Select(ci => $"{ci}={getter(ci)}");
            Trace.WriteLine(string.Join(Environment.NewLine, lines));
        }

        /// <summary>
        /// Adds the angles from the principal point to each image edge, with 0.5 added to reach the
        /// pixel edge; for width 640, ppx 319.5 and fx 320, each side is 45 degrees, giving 90
        /// horizontally.
        /// </summary>
        public static Vector2d GetFovInDegrees(this Intrinsics intrinsics)
        {
            var fovLeft = Math.Atan2(intrinsics.ppx + 0.5f, intrinsics.fx);
            var fovRight = Math.Atan2(intrinsics.width - (intrinsics.ppx + 0.5f), intrinsics.fx);
            var fovTop = Math.Atan2(intrinsics.ppy + 0.5f, intrinsics.fy);
            var fovBottom = Math.Atan2(intrinsics.height - (intrinsics.ppy + 0.5f), intrinsics.fy);

            return (180.0 / Math.PI) * new Vector2d(fovLeft + fovRight, fovTop + fovBottom);
        }
    }
}
