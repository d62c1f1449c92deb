/*
 * Maps short preset codes to sensor types through five inclusive ranges, one per type, and checks
 * whether a code falls in a given type's range. FindGroup scans all ranges, while IsInGroup looks
 * up a single range by type. Both throw ArgumentOutOfRangeException for input that matches
 * nothing.
 */
using System;
using System.Collections.Generic;

internal static class ValueRangeTable
{
    /// <summary>
    /// The ranges leave gaps: 0, negative codes, 200, 300, 400, 500 and anything above 599 belong
    /// to no group.
    /// </summary>
    public static readonly short Group1Min = 1;
    public static readonly short Group1Max = 199;
    public static readonly short Group2Min = 201;
    public static readonly short Group2Max = 299;
    public static readonly short Group3Min = 301;
    public static readonly short Group3Max = 399;
    public static readonly short Group4Min = 401;
    public static readonly short Group4Max = 499;
    public static readonly short Group5Min = 501;
    public static readonly short Group5Max = 599;

    /// <summary>
    /// The types are not listed in numeric order: Gyro uses the fifth range and Sound the third.
    /// Because the ranges do not overlap, at most one entry matches any code.
    /// </summary>
    private static readonly IDictionary<SensorType, ValueRange> Ranges = new Dictionary<SensorType, ValueRange>
    {
        { SensorType.Color, new ValueRange(Group1Min, Group1Max) },
        { SensorType.Depth, new ValueRange(Group2Min, Group2Max) },
        { SensorType.Gyro, new ValueRange(Group5Min, Group5Max) },
        { SensorType.Skeleton, new ValueRange(Group4Min, Group4Max) },
        { SensorType.Sound, new ValueRange(Group3Min, Group3Max) }
    };

    /// <summary>
    /// For example, 250 falls in 201..299 and returns Depth, while 200 matches no range and throws.
    /// </summary>
    public static SensorType FindGroup(short preset)
    {
        foreach (KeyValuePair<SensorType, ValueRange> pair in Ranges)
        {
            ValueRange range = pair.Value;
            if (range.Contains(preset))
            {
                return pair.Key;
            }
        }
        throw new ArgumentOutOfRangeException($"Preset {preset} is not the valid one.");
    }

    /// <summary>
    /// Throws only when the type has no entry in the table; a code outside that type's range just
    /// returns false.
    /// </summary>
    public static bool IsInGroup(short value, SensorType preset)
    {
        if (!Ranges.TryGetValue(preset, out var range))
        {
            throw new ArgumentOutOfRangeException($"Preset {preset} does not exist.");
        }

        return range.Contains(value);
    }

    private struct ValueRange
    {
        public readonly short Min;
        public readonly short Max;

        public ValueRange(short lowValue, short upperValue)
        {
            Min = lowValue;
            Max = upperValue;
        }

        /// <summary>
        /// Both bounds are inclusive: with Min 1 and Max 199, both 1 and 199 are contained, while 0
        /// and 200 are not.
        /// </summary>
        public bool Contains(short value)
        {
            if (Min > value)
                return false;
            return value <= Max;
        }
    }
}
