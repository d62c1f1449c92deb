/*
 * Three long stamps with getters and setters, written and read as one fixed binary record that
 * ends in a trailer marker. Two instances are equal when all three stamps match.
 */
using System.IO;

internal sealed class Int64Triple : IBinaryPersistable
{
    private const uint TrailerMarker = 1868915817u;

    private long m_FirstStamp;
    private long m_SecondStamp;
    private long m_ThirdStamp;

    public long GetFirstStamp()
    {
        return m_FirstStamp;
    }

    public void SetFirstStamp(long value)
    {
        m_FirstStamp = value;
    }

    public long GetSecondStamp()
    {
        return m_SecondStamp;
    }

    public void SetSecondStamp(long value)
    {
        m_SecondStamp = value;
    }

    public long GetThirdStamp()
    {
        return m_ThirdStamp;
    }

    public void SetThirdStamp(long value)
    {
        m_ThirdStamp = value;
    }

    /// <summary>
    /// 28 bytes is three 8-byte longs plus the 4-byte uint trailer, the exact size Serialize
    /// writes.
    /// </summary>
    public static int GetRecordSize()
    {
        return 28;
    }

    public void Serialize(BinaryWriter writer)
    {
        // The field order here must match Deserialize, so the stamps come first, first to third,
        // and the marker last.
        writer.Write(GetFirstStamp());
        writer.Write(GetSecondStamp());
        writer.Write(GetThirdStamp());
        writer.Write(TrailerMarker);
    }

    public void Deserialize(BinaryReader reader)
    {
        SetFirstStamp(reader.ReadInt64());
        SetSecondStamp(reader.ReadInt64());
        SetThirdStamp(reader.ReadInt64());
        // After the three stamps the next four bytes are checked against the same marker through
        // ExpectUInt32.
        SerializationExtensions.ExpectUInt32(reader, TrailerMarker);
    }

    public override bool Equals(object obj)
    {
        var o = obj as Int64Triple;
        if (o == null)
        {
            return false;
        }
        return GetFirstStamp() == o.GetFirstStamp()
            && GetSecondStamp() == o.GetSecondStamp()
            && GetThirdStamp() == o.GetThirdStamp();
    }

    public override int GetHashCode()
    {
        // Equal triples XOR the same three hashes, so the result stays consistent with Equals.
        return GetFirstStamp().GetHashCode() ^ GetSecondStamp().GetHashCode() ^ GetThirdStamp().GetHashCode();
    }
}
