/*
 * Holds three dimensions and exposes them through IResolutionInfo: GetMinWidth gives the width,
 * GetMinHeight the height, GetMaxWidth the depth, and GetMaxHeight a buffer size derived from all
 * three. Serialize and Deserialize move the three values as Int32 followed by the shared payload
 * serializer's data. Equality and hashing cover the same four parts.
 */
using System.IO;
using cytaRia;

internal sealed class VolumeDimensions : IResolutionInfo
{
    private int m_nWidth;
    private int m_nHeight;
    private int m_nDepth;

    private static readonly PayloadSerializer<VolumeDimensions> s_pSerializer = new PayloadSerializer<VolumeDimensions>();

    public int GetMinWidth()
    {
        return m_nWidth;
    }

    public void SetWidth(int a_nValue)
    {
        m_nWidth = a_nValue;
    }

    public int GetMinHeight()
    {
        return m_nHeight;
    }

    public void SetHeight(int a_nValue)
    {
        m_nHeight = a_nValue;
    }

    public int GetMaxWidth()
    {
        return m_nDepth;
    }

    public void SetDepth(int a_nValue)
    {
        m_nDepth = a_nValue;
    }

    public int GetMaxHeight()
    {
        return ComputeBufferSize(GetMinWidth(), GetMaxWidth(), GetMinHeight());
    }

    public static int ComputeBufferSize(int a_nWidth, int a_nDepth, int a_nHeight)
    {
        // Uses three bytes per cell: width 4, depth 5 and height 6 give 360.
        return a_nWidth * a_nDepth * a_nHeight * 3;
    }

    internal byte[] Serialize()
    {
        BinaryWriter pWriter = MemoryStreamBag.AquireWriter();
        pWriter.Write(GetMinWidth());
        pWriter.Write(GetMinHeight());
        // The write order width, height, depth must match the read order in Deserialize, or values
        // land in the wrong fields.
        pWriter.Write(GetMaxWidth());
        s_pSerializer.Write(this, pWriter);
        return MemoryStreamBag.Release(pWriter);
    }

    internal void Deserialize(byte[] a_aData)
    {
        if (a_aData == null)
            throw new InvalidFrameException();

        using (MemoryStream pStream = new MemoryStream(a_aData))
        using (BinaryReader pReader = new BinaryReader(pStream, MemoryStreamBag.DefaultEncoding, true))
        {
            SetWidth(pReader.ReadInt32());
            SetHeight(pReader.ReadInt32());
            SetDepth(pReader.ReadInt32());
            s_pSerializer.Read(this, pReader);
        }
    }

    public override bool Equals(object a_pObj)
    {
        VolumeDimensions pOther = a_pObj as VolumeDimensions;
        if (pOther == null)
            return false;

        return GetMinWidth() == pOther.GetMinWidth() && GetMinHeight() == pOther.GetMinHeight() && GetMaxWidth() == pOther.GetMaxWidth() && s_pSerializer.ContentEquals(this, pOther);
    }

    public override int GetHashCode()
    {
        // XOR lets swapped values collide, so width 2 with height 3 hashes like width 3 with
        // height 2. It combines the same parts that Equals compares.
        return GetMinWidth() ^ GetMinHeight() ^ GetMaxWidth() ^ s_pSerializer.ComputeHash(this);
    }
}
