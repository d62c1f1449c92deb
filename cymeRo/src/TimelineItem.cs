/*
 * Plain data for a timeline entry: frame index, title and brush.
 */
using System.Windows.Media;

public sealed class TimelineItem
{
    public int FrameIndex { get; set; }

    public string Title { get; set; }

    public Brush Brush { get; set; }
}
