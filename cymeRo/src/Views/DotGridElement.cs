/*
 * Draws a centred grid of black markers sized to the element, each a disc with a plus-shaped hole.
 * Column and row counts come from EllipseDetector.CellSizeMax and CellSizeMin. Every render-size
 * change recomputes the cell size and the shared marker geometry, and OnRender then stamps that
 * one geometry at each grid point with a translate transform.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Views
{
    internal sealed class DotGridElement : UIElement
    {
        private double cellSize;
        private Geometry markerGeometry;

        public DotGridElement()
        {
            this.SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Unspecified);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // The geometry depends on the cell size, so it is rebuilt before InvalidateVisual asks
            // for a new OnRender.
            UpdateGeometry();
            this.InvalidateVisual();
        }

        private void UpdateGeometry()
        {
            // The cell is the largest square that fits the grid EllipseDetector detects (12 columns
            // and 7 rows); for 1200 by 600 that is min(100, 85.7) = 85.7.
            double size = Math.Min(this.RenderSize.Width / EllipseDetector.CellSizeMax(), this.RenderSize.Height / EllipseDetector.CellSizeMin());
            this.cellSize = size;
            // Example with cellSize 80: lineWidth is 5 and the disc radius is 20 + 7.5 = 27.5.
            double lineWidth = cellSize / 16.0;
            double radius = cellSize / 4.0 + lineWidth * 1.5;
            // Exclude subtracts Geometry2 from Geometry1, so the cross is cut out of the disc.
            // Both shapes are centred on the origin, so one translate places the whole marker.
            this.markerGeometry = new CombinedGeometry()
            {
                GeometryCombineMode = GeometryCombineMode.Exclude,
                Geometry1 = new EllipseGeometry()
                {
                    RadiusX = radius,
                    RadiusY = radius
                },
                Geometry2 = new PathGeometry()
                {
                    Figures =
                    {
                        new PathFigure()
                        {
                            StartPoint = new Point(lineWidth / 2.0, lineWidth / 2.0),
                            IsClosed = true,
                            Segments =
                            {
                                new PolyLineSegment()
                                {
                                    // The twelve corners trace a plus whose arms reach cellSize /
                                    // 4 from the centre and are lineWidth thick. With cellSize 80
                                    // the arms end at 20, inside the 27.5 radius, which leaves a
                                    // solid ring around the cut.
                                    Points =
                                    {
                                        new Point(cellSize / 4.0, lineWidth / 2.0),
                                        new Point(cellSize / 4.0, -lineWidth / 2.0),
                                        new Point(lineWidth / 2.0, -lineWidth / 2.0),
                                        new Point(lineWidth / 2.0, -cellSize / 4.0),
                                        new Point(-lineWidth / 2.0, -cellSize / 4.0),
                                        new Point(-lineWidth / 2.0, -lineWidth / 2.0),
                                        new Point(-cellSize / 4.0, -lineWidth / 2.0),
                                        new Point(-cellSize / 4.0, lineWidth / 2.0),
                                        new Point(-lineWidth / 2.0, lineWidth / 2.0),
                                        new Point(-lineWidth / 2.0, cellSize / 4.0),
                                        new Point(lineWidth / 2.0, cellSize / 4.0)
                                    }
                                }
                            }
                        }
                    }
                }
            };
            // Freezing makes the geometry read-only, and the same geometry is reused for every
            // marker in OnRender.
            this.markerGeometry.Freeze();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // There is no geometry before the first size change, and a zero-sized element gives a
            // zero cell, so nothing is drawn in either case.
            if (this.markerGeometry == null || this.cellSize == 0.0)
                return;
            // Exactly the markers the calibration's quality check counts, whatever the screen's
            // aspect ratio.
            int columns = EllipseDetector.CellSizeMax();
            Size renderSize = this.RenderSize;
            // The offset centres the span between the first and last marker centres. For example,
            // width 1000 with 10 columns of cell 80 gives (1000 - 720) / 2 = 140.
            double offsetX = (renderSize.Width - (columns - 1) * this.cellSize) / 2.0;
            renderSize = this.RenderSize;
            double rows = EllipseDetector.CellSizeMin();
            renderSize = this.RenderSize;
            double offsetY = (renderSize.Height - (rows - 1.0) * this.cellSize) / 2.0;
            for (int column = 0; column < (double) columns; ++column)
            {
                for (int row = 0; row < rows; ++row)
                {
                    TranslateTransform translateTransform = new TranslateTransform();
                    translateTransform.X = offsetX + column * this.cellSize;
                    translateTransform.Y = offsetY + row * this.cellSize;
                    TranslateTransform frozenTransform = translateTransform;
                    frozenTransform.Freeze();
                    // Each transform is pushed and popped around a single draw, so offsets do not
                    // add up from one marker to the next.
                    drawingContext.PushTransform(frozenTransform);
                    drawingContext.DrawGeometry(Brushes.Black, null, this.markerGeometry);
                    drawingContext.Pop();
                }
            }
        }
    }
}
