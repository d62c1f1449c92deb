/// <summary>
/// Sets selection and expansion on items, and collapses.
/// </summary>
internal interface IToggleHandler
{
    void SetSelected(object item, bool isSelected);
    void SetExpanded(object item, bool isExpanded);
    void Collapse();
}
