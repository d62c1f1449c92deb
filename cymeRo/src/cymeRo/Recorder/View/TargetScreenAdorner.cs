/*
 * Draws four L-shaped corner brackets over an adorned element, stroked with a caller-supplied pen.
 * Bracket size comes from the element's render size each time WPF renders the adorner, so it
 * follows resizes.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace cymeRo.Recorder.View
{
    class TargetScreenAdorner:Adorner
    {
        private readonly Pen pen;

        public TargetScreenAdorner(UIElement adornedElement, Pen borderPen) : base(adornedElement)
        {
            pen = borderPen;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var s = AdornedElement.RenderSize;
            // Arm length is a quarter of the shorter side; e.g. a 200x100 element gives d = 25
            // along both edges.
            var d = 0.25*Math.Min(s.Width, s.Height);
            var geometry = new PathGeometry
            {
                Figures = {
                    new PathFigure
                    {
                        // Each figure starts d in from a corner on the horizontal edge, runs to
                        // the corner, then d along the vertical edge; figures stay open.
                        StartPoint = new Point(d, 0),
                        Segments =
                        {
                            new PolyLineSegment {Points = {new Point(0, 0), new Point(0, d)}}
                        }
                    },
                    new PathFigure
                    {
                        StartPoint = new Point(s.Width - d, 0),
                        Segments =
                        {
                            new PolyLineSegment {Points = {new Point(s.Width, 0), new Point(s.Width, d)}}
                        }
                    },
                    new PathFigure
                    {
                        StartPoint = new Point(d, s.Height),
                        Segments =
                        {
                            new PolyLineSegment {Points = {new Point(0, s.Height), new Point(0, s.Height - d)}}
                        }
                    },
                    new PathFigure
                    {
                        StartPoint = new Point(s.Width - d, s.Height),
                        Segments =
                        {
                            new PolyLineSegment {Points = {new Point(s.Width, s.Height), new Point(s.Width, s.Height - d)}}
                        }
                    }
                }
            };
            // A null brush leaves the interior unpainted, so only pen strokes appear.
            drawingContext.DrawGeometry(null, pen, geometry);
        }
    }
}
