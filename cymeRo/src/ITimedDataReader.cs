/*
 * Reads timed raw samples, mapping a sample range to an offset and length and to an optional
 * timestamp.
 */
using System;
using System.IO;

internal interface ITimedDataReader
{
    bool IsReady();
    int GetSampleCount();
    byte[] GetRawData();
    IOException GetError();
    void GetRange(int start, int count, out int offset, out int length);
    TimeSpan? GetTimestamp(int start, int count);
}
