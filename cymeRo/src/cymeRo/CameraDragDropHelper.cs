/*
 * Lets the user reorder camera previews by dragging one image onto another. Pressing the left
 * button on a preview's Image captures the mouse and shows a CameraDragVisualizer window with the
 * same live source. Moving the mouse shifts that window and dims any other preview under the
 * cursor. Releasing the button hides the window, and if the cursor ended over a different preview,
 * both list indices go to the swap callback. Mouse capture is the only drag state, so each handler
 * finds the dragged preview by checking which Image holds capture. Dispose reverses the
 * subscriptions and the visual changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace cymeRo
{
    class CameraDragDropHelper : IDisposable
    {
        /// <summary>
        /// Positions in this list are the indices passed to the swap callback.
        /// </summary>
        private readonly IList<VideoPreview> cameraPreviews;
        private Point startPoint;
        /// <summary>
        /// Screen position of the dragged Viewbox's top-left corner at button-down. The visualizer
        /// starts here and then moves by the cursor's offset from startPoint.
        /// </summary>
        private Point fromLeftTop;
        private Action<int, int> swapCallback;

        readonly CameraDragVisualizer visualizer = new CameraDragVisualizer();

        public CameraDragDropHelper(IList<VideoPreview> cameraPreviews, Action<int, int> swapCallback)
        {
            this.cameraPreviews = cameraPreviews;
            this.swapCallback = swapCallback;
            foreach (var preview in cameraPreviews)
            {
                preview.Image.MouseLeftButtonDown += cameraImage_MouseLeftButtonDown;
                preview.Image.MouseLeftButtonUp += cameraImage_MouseLeftButtonUp;
                preview.Image.MouseMove += cameraImage_MouseMove;
            }
        }


        /// <summary>
        /// Maps both previews back to their list positions. An index stays -1 if its preview is not
        /// in the list.
        /// </summary>
        private void OnCameraReorder(VideoPreview from, VideoPreview to)
        {
            int fromIndex = -1;
            int toIndex = -1;
            for(var i = 0; i < cameraPreviews.Count; i++)
            {
                if(from == cameraPreviews[i])
                    fromIndex = i;
                if(to == cameraPreviews[i])
                    toIndex = i;
            }

            swapCallback(fromIndex, toIndex);
        }

        VideoPreview GetCapturedPreview()
        {
            foreach (var preview in cameraPreviews)
            {
                if (preview.Image.IsMouseCaptured)
                    return preview;
            }
            return null;
        }

        /// <summary>
        /// Moves the visualizer by the cursor's offset since button-down. With a start at screen
        /// (100,50), startPoint (10,10) and the cursor now at (40,30), the visualizer goes to
        /// (130,70).
        /// </summary>
        void cameraImage_MouseMove(object sender, MouseEventArgs e)
        {
            var fromPreview = GetCapturedPreview();

            if (fromPreview != null)
            {
                var p = e.GetPosition(fromPreview.Viewbox);
                var toTopLeft = fromLeftTop + (p - startPoint);

                SetVisualizerPosition(toTopLeft);

                foreach (var preview in cameraPreviews)
                {
                    preview.Viewbox.Opacity = IsInViewbox(preview.Viewbox, e) && preview != fromPreview
                                                  ? 0.75
                                                  : 1.0;
                }
            }
        }

        void cameraImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var fromPreview = GetCapturedPreview();
            if (fromPreview != null)
            {
                fromPreview.Image.ReleaseMouseCapture();

                visualizer.Hide();
                visualizer.LiveImage.Source = null;
                visualizer.LiveImage.Effect = null;

                // Opacity is reset on every preview before the target is chosen. If the cursor is
                // over several previews, the last one in list order wins.
                VideoPreview toPreview = null;
                foreach (var preview in cameraPreviews)
                {
                    preview.Viewbox.Opacity = 1.0;

                    if (IsInViewbox(preview.Viewbox, e) && fromPreview != preview)
                    {
                        toPreview = preview;
                    }
                }
                if (toPreview != null)
                    OnCameraReorder(fromPreview, toPreview);
            }
        }

        /// <summary>
        /// Finds the preview whose Image is the sender. It stops if capture fails, so no visualizer
        /// is shown without a capture that could end the drag.
        /// </summary>
        void cameraImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // determine from matrix cell: unfortunately 'sender.Parent' is null
            // at this point, otherwise the code would be a little bit more elegant
            VideoPreview fromPreview = null;
            foreach (var preview in cameraPreviews)
            {
                if (preview.Image == sender)
                {
                    fromPreview = preview;
                    break;
                }
            }
            if (fromPreview == null)
                return;

            if (!fromPreview.Image.CaptureMouse())
                return;

            startPoint = e.GetPosition(fromPreview.Viewbox);
            fromLeftTop = fromPreview.Viewbox.PointToScreen(new Point());
            SetVisualizerPosition(fromLeftTop);
            SetVisualizerSource(fromPreview);
            visualizer.Show();
        }

        /// <summary>
        /// The point counts as inside only if it lies within [0, ActualWidth) by [0, ActualHeight)
        /// in the Viewbox's own coordinates.
        /// </summary>
        private static bool IsInViewbox(Viewbox viewbox, MouseEventArgs eventArgs)
        {
            Point p = eventArgs.GetPosition(viewbox);
            return 
                p.X >= 0 && p.Y >= 0
                && p.X < viewbox.ActualWidth && p.Y < viewbox.ActualHeight;
        }

        /// <summary>
        /// Releases any capture so no drag stays active. It then clears the visualizer's image
        /// links, closes the window, and restores opacity, handlers and tooltip on each preview.
        /// </summary>
        public void Dispose()
        {
            var captured = GetCapturedPreview();
            if (captured != null)
            {
                captured.Image.ReleaseMouseCapture();
            }
            visualizer.LiveImage.Source = null;
            visualizer.LiveImage.Effect = null;
            visualizer.Close();
            foreach (var preview in cameraPreviews)
            {
                preview.Viewbox.Opacity = 1;
                preview.Image.MouseLeftButtonDown -= cameraImage_MouseLeftButtonDown;
                preview.Image.MouseLeftButtonUp -= cameraImage_MouseLeftButtonUp;
                preview.Image.MouseMove -= cameraImage_MouseMove;
                preview.Image.ToolTip = null;
            }
        }

        private void SetVisualizerPosition(Point p)
        {
            visualizer.Left = p.X;
            visualizer.Top = p.Y;
        }

        /// <summary>
        /// Shares the dragged preview's source and effect so the visualizer shows the same live
        /// bitmap, and sizes the window to the Viewbox's rendered size.
        /// </summary>
        void SetVisualizerSource(VideoPreview preview)
        {
            visualizer.LiveImage.Source = preview.Image.Source;
            visualizer.LiveImage.Effect = preview.Image.Effect;
            visualizer.Width = preview.Viewbox.ActualWidth;
            visualizer.Height = preview.Viewbox.ActualHeight;
            Canvas.SetLeft(visualizer.LiveImage, 0);
            Canvas.SetTop(visualizer.LiveImage, 0);
            visualizer.LiveImage.Height = visualizer.Height;
            visualizer.LiveImage.Width = visualizer.Width;
        }

    }
}
