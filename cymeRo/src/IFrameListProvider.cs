/*
 * Raw data provider that also lists its frames as read-only children providers.
 */
using System.Collections.Generic;

internal interface IFrameListProvider : IRawDataProvider
{
    IReadOnlyList<IChildrenProvider> GetFrameList();
}
