/// <summary>
/// Anything that can be told to refresh.
/// </summary>
internal interface IRefreshable
{
    void Refresh();
}
