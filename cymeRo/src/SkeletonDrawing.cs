/*
 * Draws the joints of each body in the latest skeleton frame as small circles into a DrawingGroup
 * that callers display. PushSkeletonFrame and SetClipBounds store their input and queue DrawCore
 * on the group's dispatcher at render priority. DrawCore reads the newest frame under a lock and
 * rebuilds the whole drawing, so several queued redraws all show the newest frame.
 */
using zalleLixMath;
using zalleLixSkeletonModels;
using zalleLixSkeletonModels.Kinect2;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

sealed class SkeletonDrawing : ISkeletonFrameSink, IFrameSink
{
    public SkeletonDrawing()
    {
        mDrawingGroup = new DrawingGroup();
        mBonePen = new Pen(Brushes.Black, 2);
        // A frozen pen cannot be modified and can be used from any thread.
        mBonePen.Freeze();
    }

    public Drawing GetDrawing()
    {
        return mDrawingGroup;
    }

    public Rect GetClipBounds()
    {
        return mCachedDrawingRect;
    }

    public void SetClipBounds(Rect rect)
    {
        // A new clip geometry is made only when the rect changes. The redraw that follows makes
        // the transparent backdrop match the new bounds.
        if (rect != mCachedDrawingRect)
        {
            mCachedDrawingRect = rect;
            var geometry = new RectangleGeometry(mCachedDrawingRect);
            geometry.Freeze();
            mDrawingGroup.ClipGeometry = geometry;
            Draw();
        }
    }

    public void PushSkeletonFrame(K2SkeletonFrame frame)
    {
        lock (mLockObject)
        {
            mSkeletonFrame = frame;
        }

        Draw();
    }

    private void Draw()
    {
        mDrawingGroup.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Render,
            new Action(DrawCore));
    }

    private void DrawCore()
    {
        K2SkeletonFrame frame;

        lock (mLockObject)
        {
            frame = mSkeletonFrame;
        }

        // Open replaces the group's previous content, so each call starts from an empty drawing.
        using (var dc = mDrawingGroup.Open())
        {
            // Always draw a transparent rectangle to define clipping region
            dc.DrawRectangle(Brushes.Transparent, null, GetClipBounds());

            if (frame != null)
            {
                foreach (var body in frame.Bodies)
                {
                    DrawBody(body, dc);
                }
            }
        }
    }

    private void DrawBody(K2SkeletonBody body, DrawingContext dc)
    {
        // Render Joints
        for (int jointIndex = 0; jointIndex < body.JointTrackingStatuses.Length; jointIndex++)
        {
            var status = body.JointTrackingStatuses[jointIndex];

            // Untracked joints are skipped. Tracked joints are drawn white and any other status
            // gray.
            if (status == TrackingStatus.NotTracked)
                continue;

            // Depth-map positions are used directly as drawing coordinates.
            var jointDepthMapPosition = body.JointDepthMapPositions[jointIndex];

            Brush drawBrush = (status == TrackingStatus.Tracked) ? Brushes.White : Brushes.Gray;

            // Circle of radius 3, outlined with the 2-unit black pen.
            dc.DrawEllipse(
                drawBrush,
                mBonePen,
                new Point(jointDepthMapPosition.X, jointDepthMapPosition.Y),
                3,
                3);
        }
    }

    private readonly DrawingGroup mDrawingGroup;
    private readonly Pen mBonePen;
    /// <summary>
    /// Written by PushSkeletonFrame and read by DrawCore, both under mLockObject.
    /// </summary>
    private K2SkeletonFrame mSkeletonFrame;
    private Rect mCachedDrawingRect;
    private readonly object mLockObject = new object();
}
