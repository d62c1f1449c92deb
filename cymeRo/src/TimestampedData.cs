/*
 * Mutable struct that pairs a payload byte array with a timestamp.
 */
using System;

internal struct TimestampedData
{
    public TimeSpan Timestamp;
    public byte[] Payload;
}
