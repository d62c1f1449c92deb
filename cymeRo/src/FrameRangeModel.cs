/*
 * Holds a selected frame interval inside the fixed range built from a frame count, and notifies
 * subscribers when it changes. In the default mode the interval starts as the full range. SetStart
 * and SetEnd each move one bound, and they push the other bound to the range edge when the two
 * would cross. In range mode the interval starts as a single frame at the range start, and each
 * setter collapses it to the one clamped frame.
 */
using cytaRia;
using zalleLixMath;
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Media.Media3D;

public sealed class FrameRangeModel
{
    private readonly FrameRange sharedData;

    private EventHandler mIntervalChanged;

    private FrameRange interval;

    private readonly bool createModifiableCopy;

    private readonly int mFrameCount;

    public FrameRangeModel(int frameCount, bool createModifiableCopy = false)
    {
        this.mFrameCount = frameCount;
        this.sharedData = FrameRange.FromCount(frameCount);
        this.createModifiableCopy = createModifiableCopy;
        this.Interval = createModifiableCopy ? new FrameRange(this.sharedData.GetStart(), this.sharedData.GetStart()) : this.sharedData;
    }

    /// <summary>
    /// Compare-and-swap loop, so concurrent subscribers cannot overwrite each other's handlers.
    /// </summary>
    public void AddIntervalChanged(EventHandler value)
    {
        EventHandler intervalChanged = this.mIntervalChanged;
        EventHandler eventHandler;
        do
        {
            eventHandler = intervalChanged;
            EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler, value);
            intervalChanged = System.Threading.Interlocked.CompareExchange(ref this.mIntervalChanged, value2, eventHandler);
        }
        while (intervalChanged != eventHandler);
    }

    public void RemoveIntervalChanged(EventHandler value)
    {
        EventHandler intervalChanged = this.mIntervalChanged;
        EventHandler eventHandler;
        do
        {
            eventHandler = intervalChanged;
            EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler, value);
            intervalChanged = System.Threading.Interlocked.CompareExchange(ref this.mIntervalChanged, value2, eventHandler);
        }
        while (intervalChanged != eventHandler);
    }

    public FrameRange Interval
    {
        get
        {
            return this.interval;
        }
        private set
        {
            this.interval = value;
        }
    }

    public bool IsRangeMode()
    {
        return this.createModifiableCopy;
    }

    public int FrameCount
    {
        get
        {
            return this.mFrameCount;
        }
    }

    public void SetStart(int value)
    {
        // The value is first clamped into the range. With a range of 0..99 and interval 10..40,
        // SetStart(60) exceeds the end, so the end jumps to 99, giving 60..99. SetStart(-5) clamps
        // to 0 and keeps 40.
        int max = Math.Max(sharedData.GetStart(), Math.Min(sharedData.GetEnd(), value));
        int end = this.createModifiableCopy ? max : ((max > Interval.GetEnd()) ? this.sharedData.GetEnd() : Interval.GetEnd());
        this.SetInterval(max, end);
    }

    public void SetEnd(int value)
    {
        int min = Math.Max(this.sharedData.GetStart(), Math.Min(this.sharedData.GetEnd(), value));
        // Mirror of SetStart: with interval 10..40, SetEnd(5) lies before the start, so the start
        // drops to the range start.
        int start = this.createModifiableCopy ? min : ((min < Interval.GetStart()) ? this.sharedData.GetStart() : Interval.GetStart());
        SetInterval(start, min);
    }

    public bool IsFullInterval()
    {
        return Interval == this.sharedData;
    }

    public void ResetInterval()
    {
        this.SetInterval(this.sharedData);
    }

    private void SetInterval(int start, int end)
    {
        this.SetInterval(new FrameRange(start, end));
    }

    private void SetInterval(FrameRange value)
    {
        // No event is raised when the new value compares equal, so repeated calls that clamp to
        // the same interval are silent.
        if (value != Interval)
        {
            this.Interval = value;
            if (mIntervalChanged != null)
            {
                // Handlers run synchronously on the thread that called the setter.
                mIntervalChanged(this, EventArgs.Empty);
            }
        }
    }
}
