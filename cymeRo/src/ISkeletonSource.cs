using zalleLixSkeletonModels;

internal interface ISkeletonSource
{
    /// <summary>
    /// The data size and actor limits belong to this model.
    /// </summary>
    SkeletonModel GetSkeletonModel();
    int GetMaxDataSize();
    int GetMaxActors();
}
