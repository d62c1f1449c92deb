/*
 * Draws four L-shaped corner marks over an adorned WPF element instead of a full border. Each mark
 * runs along both edges from one corner for a quarter of the element's shorter side. Each mark is
 * inset by half the pen thickness, so the stroke stays inside the element's bounds.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

sealed class CornerAdorner : Adorner
{
    readonly Pen pen;

    public CornerAdorner(UIElement adornedElement, Pen borderPen)
        : base(adornedElement)
    {
        pen = borderPen;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var elementSize = AdornedElement.RenderSize;
        // For example, a 200 x 100 element gives marks 25 units long on each edge.
        var elementBorder = 0.25 * Math.Min(elementSize.Width, elementSize.Height);
        var geometry = new PathGeometry
        {
            Figures =
            {
                CreateCornerFigure(new Point(0.0, 0.0), new Point(+elementBorder, +elementBorder)),
                CreateCornerFigure(new Point(elementSize.Width, 0.0), new Point(-elementBorder, +elementBorder)),
                CreateCornerFigure(new Point(elementSize.Width, elementSize.Height), new Point(-elementBorder, -elementBorder)),
                CreateCornerFigure(new Point(0.0, elementSize.Height), new Point(+elementBorder, -elementBorder)),
            }
        };
        // The brush is null, so the figures are only stroked, never filled.
        dc.DrawGeometry(null, pen, geometry);
    }

    PathFigure CreateCornerFigure(Point elementPoint, Point borderVector)
    {
        // A WPF stroke is centred on its path, so offsetting by half the thickness keeps the whole
        // stroke inside the element.
        var penWidth = pen.Thickness / 2.0;
        // The signs of the border vector point the offset inward; at the bottom-right corner both
        // are negative, so the offset moves up and left.
        var borderOffset = new Point(System.Math.Sign(borderVector.X) * penWidth, System.Math.Sign(borderVector.Y) * penWidth);
        // With elementBorder 25 and a pen 4 thick, the top-left mark goes from (25, 2) to (2, 2)
        // to (2, 25).
        return new PathFigure
        {
            StartPoint = new Point(elementPoint.X + borderVector.X, elementPoint.Y + borderOffset.Y),
            Segments =
                {
                    new PolyLineSegment
                    {
                        Points =
                        {
                            new Point(elementPoint.X + borderOffset.X, elementPoint.Y + borderOffset.Y),
                            new Point(elementPoint.X + borderOffset.X, elementPoint.Y + borderVector.Y),
                        }
                    },
                }
        };
    }
}
