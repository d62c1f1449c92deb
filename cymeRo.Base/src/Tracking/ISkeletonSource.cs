/*
 * Declares a source of skeleton data for a given skeleton model, raising SkeletonDataReady and
 * deriving per-actor height and T-pose data from a Kinect2 skeleton frame.
 */
using System;
using System.Collections.Generic;
using zalleLixSkeletonModels;

namespace cymeRo.Base.Tracking
{
	public interface ISkeletonSource
	{
		SkeletonModel Model { get; }

		event EventHandler<SkeletonDataReadyArgs> SkeletonDataReady;

		IEnumerable<ActorHeightData> GetActorHeights(zalleLixSkeletonModels.Kinect2.K2SkeletonFrame skeletonFrame);

		/// <summary>
		/// The T-Pose corresponds to S_Decision_Standing_Attention in zalleLixFilters
		/// </summary>
		IEnumerable<ActorTPoseData> GetActorTPoseData(zalleLixSkeletonModels.Kinect2.K2SkeletonFrame skeletonFrame);
	}
}
