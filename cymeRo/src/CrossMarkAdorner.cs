using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

/// <summary>
/// Marks the screen being dragged away (lost from the first commit, written from ScreenSelector's use of it): a wash
/// over the whole screen and a cross from corner to corner.
/// </summary>
sealed class CrossMarkAdorner : Adorner
{
    readonly Pen pen;
    readonly Brush overlay;

    public CrossMarkAdorner(UIElement adornedElement, Pen borderPen, Brush overlayBrush)
        : base(adornedElement)
    {
        pen = borderPen;
        overlay = overlayBrush;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var elementSize = AdornedElement.RenderSize;
        dc.DrawRectangle(overlay, null, new Rect(elementSize));
        dc.DrawLine(pen, new Point(0.0, 0.0), new Point(elementSize.Width, elementSize.Height));
        dc.DrawLine(pen, new Point(elementSize.Width, 0.0), new Point(0.0, elementSize.Height));
    }
}
