/// <summary>
/// Stores an index and allocates three parallel arrays (ushort values, int starts, int ends), each
/// index/2 long rounded down, so index 7 gives 3. Only the index is exposed.
/// </summary>
internal sealed class ScanlineBuffers : IIndexedImage
{
    private readonly int m_Index;
    private readonly ushort[] m_Values;
    private readonly int[] m_Starts;
    private readonly int[] m_Ends;

    public ScanlineBuffers(int index)
    {
        m_Index = index;
        int halfSize = index / 2;
        m_Values = new ushort[halfSize];
        m_Starts = new int[halfSize];
        m_Ends = new int[halfSize];
    }

    public int GetIndex()
    {
        return m_Index;
    }
}
