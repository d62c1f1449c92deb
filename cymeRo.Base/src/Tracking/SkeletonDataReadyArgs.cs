/*
 * Carries one Kinect2 skeleton frame as event data, set in the constructor and held in a readonly
 * field.
 */
using System;

namespace cymeRo.Base.Tracking
{
    public sealed class SkeletonDataReadyArgs : EventArgs
    {
        public readonly zalleLixSkeletonModels.Kinect2.K2SkeletonFrame SkeletonFrame;

        public SkeletonDataReadyArgs(zalleLixSkeletonModels.Kinect2.K2SkeletonFrame frame)
        {
            this.SkeletonFrame = frame;
        }
    }
}
