/// <summary>
/// Orders four detail levels, valued 0 to 3 from None up to High.
/// </summary>
internal enum DetailLevel
{
    None,
    Low,
    Middle,
    High
}
