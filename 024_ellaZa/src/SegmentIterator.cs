/*
 * Walks an inclusive range of frame indices in a session and checks that each frame is ready, with
 * sample data read through a SampleLocator. Create returns null when no locator can be built for
 * the session. The iterator owns the session and disposes it on Dispose.
 */
using System;

internal sealed class SegmentIterator : IDisposable
{
    private readonly IFrameSession streamer;
    private readonly SampleLocator locator;

    private readonly int length;

    private readonly int beginIndex;
    private readonly int endIndex;

    private int currentIndex;

    private SegmentIterator(IFrameSession streamer, SampleLocator locator, int beginIndex, int endIndex)
    {
        this.streamer = streamer;
        this.locator = locator;

        // Starting one before beginIndex makes the first MoveNext land on beginIndex.
        SetPosition(beginIndex - 1);

        this.beginIndex = beginIndex;
        this.endIndex = endIndex;

        // Both ends are inclusive, so begin 10 and end 14 give a length of 5.
        this.length = (this.endIndex - this.beginIndex) + 1;
    }

    public static SegmentIterator Create(IFrameSession streamer, int beginIndex, int? endIndex)
    {
        var locator = SampleLocator.Create(streamer);
        if (locator != null)
        {
            // With no end given, the range runs to the last frame. For an empty session with begin
            // 0, that makes end -1 and length 0, and MoveNext returns false at once.
            var iterator = new SegmentIterator(streamer, locator, beginIndex, endIndex ?? (streamer.GetFrameCount() - 1));
            return iterator;
        }

        return null;
    }

    public IRectangle Info()
    {
        return locator.Info();
    }

    public int Length()
    {
        return length;
    }

    public int Start()
    {
        return beginIndex;
    }

    public int End()
    {
        return endIndex;
    }

    public int Position()
    {
        return currentIndex;
    }

    private void SetPosition(int value)
    {
        this.currentIndex = value;
    }

    public bool MoveNext()
    {
        var nextIndex = Position() + 1;
        SetPosition(nextIndex);

        // Position advances before this check, so once the range is used up it sits past endIndex.
        if (nextIndex > endIndex) return false;

        if (!streamer.IsFrameReady(Position()))
        {
            throw new CorruptDataException(String.Format("Movin tu frame {0} was not successful", Position()));
        }

        return true;
    }

    public int Read(Action<byte[], int, int> frameCopier)
    {
        return locator.Read(frameCopier);
    }

    public void Dispose()
    {
        streamer.Dispose();
    }

}
