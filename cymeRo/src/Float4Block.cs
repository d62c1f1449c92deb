/// <summary>
/// Four floats; Size totals 2 * 4 + 2 * 4 = 16 bytes.
/// </summary>
internal struct Float4Block
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public static int Size => 2 * sizeof(float) + 2 * sizeof(float);
}
