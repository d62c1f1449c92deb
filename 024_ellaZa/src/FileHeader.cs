/*
 * Reads and writes a small fixed header made of a constant marker, a 16-bit version, a GUID and a
 * timestamp, reading them back in the order they were written. Equality and hashing use the same
 * three values, so a header that round-trips compares equal to the one that was written.
 */
using System;
using System.IO;

internal sealed class FileHeader : IBinaryPersistable
{
    private short version;
    private Guid fileId;
    private DateTime timestamp;

    public short Version()
    {
        return this.version;
    }

    public void SetVersion(short value)
    {
        this.version = value;
    }

    public Guid FileId()
    {
        return this.fileId;
    }

    public void SetFileId(Guid value)
    {
        this.fileId = value;
    }

    public DateTime Timestamp()
    {
        return this.timestamp;
    }

    public void SetTimestamp(DateTime value)
    {
        this.timestamp = value;
    }

    public void Serialize(BinaryWriter writer)
    {
        // The marker is written first so that Deserialize can check it with ExpectUInt32 before it
        // reads any field.
        writer.Write(1449742441U);
        writer.Write(this.Version());
        SerializationExtensions.WriteByteArray(writer, this.FileId().ToByteArray());
        // ToBinary keeps the DateTime Kind, and FromBinary restores it on read.
        writer.Write(this.Timestamp().ToBinary());
    }

    public void Deserialize(BinaryReader reader)
    {
        SerializationExtensions.ExpectUInt32(reader, 1449742441U);
        this.SetVersion(reader.ReadInt16());
        byte[] b = SerializationExtensions.ReadByteArray(reader);
        this.SetFileId(new Guid(b));
        this.SetTimestamp(DateTime.FromBinary(reader.ReadInt64()));
    }

    public override bool Equals(object obj)
    {
        FileHeader other = obj as FileHeader;
        bool result;
        if (other == null)
        {
            result = false;
        }
        else
        {
            result = (this.Version() == other.Version() && this.FileId() == other.FileId() && this.Timestamp() == other.Timestamp());
        }
        return result;
    }

    public override int GetHashCode()
    {
        // The short version is widened to int before it is XORed with the two hashes.
        return this.Version() ^ this.FileId().GetHashCode() ^ this.Timestamp().GetHashCode();
    }
}
