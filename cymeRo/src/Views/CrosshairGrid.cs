/*
 * Tiles the element with a centred grid of black discs, each with a plus-shaped hole. When the
 * render size changes, Update rebuilds one frozen shape centred at the origin and sized to a grid
 * cell, then InvalidateVisual triggers OnRender. OnRender stamps that shape at every cell centre
 * by pushing a translation before each draw. _size and _geometry are the state the two methods
 * share.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Views {
    internal sealed class CrosshairGrid : UIElement {
        /// <summary>
        /// Unspecified edge mode keeps shape edges antialiased.
        /// </summary>
        public CrosshairGrid() { SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Unspecified); }
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
            base.OnRenderSizeChanged(sizeInfo);
            Update();
            InvalidateVisual();
        }
        void Update() {
            var size   = RenderSize;
            // The cell is the largest square that fits 12 across and 7 down, e.g. 1200x700 gives
            // min(100, 100) = 100.
            var median = Math.Min(size.Width / 12, size.Height / 7);
            _ = (_size = median);
            // For a 100 cell the plus arms are 6.25 wide and reach 25 from the centre, and the
            // disc radius is 25 + 9.375 = 34.375, so the plus lies wholly inside the disc.
            var radius = median / 16;
            var offset = median / 4 + radius * 1.5;
            
            // Exclude subtracts the plus (Geometry2) from the disc (Geometry1), leaving a disc
            // with a plus-shaped hole.
            _geometry = new CombinedGeometry { GeometryCombineMode = GeometryCombineMode.Exclude, Geometry1 = new EllipseGeometry { RadiusX = offset, RadiusY = offset }, Geometry2 = new PathGeometry {
                Figures = { new PathFigure { StartPoint = new Point(radius / 2, radius / 2), IsClosed = true, Segments = { new PolyLineSegment { Points = { new Point(_size / 4, radius / 2), new Point(_size / 4, -radius / 2), new Point(radius / 2, -radius / 2), new Point(radius / 2, -_size / 4), new Point(-radius / 2, -_size / 4), new Point(-radius / 2, -radius / 2), new Point(-_size / 4, -radius / 2), new Point(-_size / 4, radius / 2), new Point(-radius / 2, radius / 2), new Point(-radius / 2, _size / 4), new Point(radius / 2, _size / 4) } } } }
            } } };
            _geometry.Freeze();
        }

        protected override void OnRender(DrawingContext drawingContext) {
            // Nothing is drawn before the first size change or when the size is zero, which also
            // avoids dividing by zero below.
            if (_geometry is null || _size == 0) return;
            var countX = (int)Math.Floor(RenderSize.Width  / _size);
            var countY = (int)Math.Floor(RenderSize.Height / _size);
            // Centres the columns so both margins match, e.g. width 1250 and cell 100 give 12
            // columns, first centre at 75 and last at 1175.
            var startX = (RenderSize.Width  - (countX - 1) * _size) / 2;
            var startY = (RenderSize.Height - (countY - 1) * _size) / 2;

            for (var x = 0; x < countX; x++) {
                for (var y = 0; y < countY; y++) {
                    // The shape is centred at the origin, so translating by a cell centre places
                    // it in that cell.
                    var matrix = new TranslateTransform { X = startX + x * _size, Y = startY + y * _size };
                    matrix.Freeze();
                    drawingContext.PushTransform(matrix);
                    drawingContext.DrawGeometry(Brushes.Black, null, _geometry);
                    drawingContext.Pop();
                }
            }
        }

        double _size;
        Geometry _geometry;
    }
}
