/// <summary>
/// Enumerates Bayer color filter layouts, with zero kept for an unknown layout.
/// </summary>
internal enum BayerPattern
{
    Unknown = 0,
    Rggb = 1,
    Grbg = 2
}
