/*
 * Option value kinds, and camera models whose values match parsed device product IDs.
 */
namespace cymeRo.RealSense2 {
    enum RSOptionKind {
        Boolean,
        Enum,
        FloatRange,
        IntRange
    }

    enum KnownDeviceModel : int {
        Unknown = 0,
        D415 = 0xad3,
        D435 = 0xb07,
        D455 = 0xb5c,
        L515 = 0xb64,
    }
}
