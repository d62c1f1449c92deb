/// <summary>
/// Reports the minimum and maximum width and height.
/// </summary>
internal interface IResolutionInfo
{
    int GetMinWidth();
    int GetMinHeight();
    int GetMaxWidth();
    int GetMaxHeight();
}
