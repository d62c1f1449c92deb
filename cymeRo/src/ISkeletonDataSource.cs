/*
 * Supplies read-only lists of actor heights and takes.
 */
using System.Collections.Generic;
using zalleLixSkeletonModels;

internal interface ISkeletonDataSource
{
    IReadOnlyList<ActorHeightData> GetActorHeights();
    IReadOnlyList<TakeData> GetTakes();
}
