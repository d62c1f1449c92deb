using zalleLixSkeletonModels;

internal interface ISkeletonSource
{
    /// <summary>
    /// The joint and bone counts belong to this model.
    /// </summary>
    SkeletonModel GetSkeletonModel();
    int GetJointCount();
    int GetBoneCount();
}
