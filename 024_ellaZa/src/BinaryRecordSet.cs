/*
 * Holds a byte payload plus an ordered list of SerializedData records, and writes both between two
 * fixed 16-bit marker values. Deserialize reads them back in the same order. An instance can be
 * built empty or copied from any ISkeletonGroup, and it hands its records back out through
 * ISkeletonGroup.GetMembers. Equality and hashing cover both the payload bytes and the record
 * sequence.
 */
using System.Collections.Generic;
using System.IO;

internal sealed class BinaryRecordSet : IBinaryPersistable, ISkeletonGroup, IByteSource
{
    private byte[] rgbData;

    public readonly List<SerializedData> Records = new List<SerializedData>();

    public BinaryRecordSet()
    {
    }

    public BinaryRecordSet(ISkeletonGroup source)
    {
        // A null payload stays null; otherwise the bytes go into a fresh array, so this set and
        // the source do not share one array.
        if (source.GetBytes() != null)
        {
            this.SetPayload(new byte[source.GetBytes().Length]);
            System.Buffer.BlockCopy(source.GetBytes(), 0, this.GetBytes(), 0, source.GetBytes().Length);
        }
        foreach (IByteSource body in source.GetMembers())
        {
            this.Records.Add(new SerializedData(body));
        }
    }

    public byte[] GetBytes() { return this.rgbData; }

    public void SetPayload(byte[] value) { this.rgbData = value; }

    #region Serializable
    void IBinaryPersistable.Serialize(BinaryWriter writer)
    {
        writer.Write((ushort)29756);

        SerializationExtensions.WriteByteArray(writer, this.GetBytes());
        ListSerializationExtensions.WriteAll(this.Records, writer);

        writer.Write((ushort)15988);
    }
    void IBinaryPersistable.Deserialize(BinaryReader bin)
    {
        // Reads must follow the write order exactly: start marker, payload, records, end marker.
        // ExpectUInt16 checks each marker against the value Serialize wrote.
        SerializationExtensions.ExpectUInt16(bin, (ushort)29756);

        this.SetPayload(SerializationExtensions.ReadByteArray(bin));
        ListSerializationExtensions.ReadAll(this.Records, bin);

        SerializationExtensions.ExpectUInt16(bin, (ushort)15988);
    }
    #endregion

    #region ISkeletonGroup
    IReadOnlyList<IByteSource> ISkeletonGroup.GetMembers() { return this.Records; }
    #endregion

    #region Overrides
    public override bool Equals(object obj)
    {
        var that = obj as BinaryRecordSet;
        if (that == null)
        {
            return false;
        }

        return SerializationExtensions.BytesEqual(this.GetBytes(), that.GetBytes()) &&
               ListSerializationExtensions.SequenceEqualItems(this.Records, that.Records);
    }
    public override int GetHashCode()
    {
        int hash = SerializationExtensions.BytesHash(this.GetBytes());
        hash ^= ListSerializationExtensions.GetItemsHash(this.Records);
        return hash;
    }
    #endregion
}
