/*
 * Collects flash records of time, frame, intensity and width in insertion order, and stores an
 * optional pending index that callers set and read.
 */
using System.Collections.Generic;

internal sealed class FlashDetector
{
    /// <summary>
    /// Null while unset, the default for a nullable field.
    /// </summary>
    private int? pendingIndex;

    public FlashDetector()
    {
        this.DetectedFlashes = new List<Flash>();
    }

    public int FlashCount()
    {
        return this.DetectedFlashes.Count;
    }

    public List<Flash> DetectedFlashes { get; private set; }

    public int? GetPendingIndex()
    {
        return this.pendingIndex;
    }

    public void SetPendingIndex(int? value)
    {
        this.pendingIndex = value;
    }

    public void AddFlash(
        double time,
        int frame,
        double intensity,
        int width)
    {
        // Entries are appended as given, with no sorting, merging of duplicates or range checks.
        this.DetectedFlashes.Add(new Flash
        {
            Time = time,
            Frame = frame,
            Intensity = intensity,
            Width = width
        });
    }

    public struct Flash
    {
        public double Time;
        public int Frame;
        public double Intensity;
        public int Width;
    }
}
