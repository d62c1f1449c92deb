/*
 * Wraps a byte array that can be written to and read from a binary stream, and compares instances
 * by content.
 */
using ellaZa.Codecs;
using System;
using System.IO;
using System.Runtime.CompilerServices;

internal sealed class SerializedData : IBinaryPersistable, IByteSource
{
	private byte[] data;

	public SerializedData(IByteSource source)
	{
		// Copies the source's bytes into a new array; a source with null bytes leaves data null.
		if (source.GetBytes() != null)
		{
			SetData(new byte[source.GetBytes().Length]);
			source.GetBytes().CopyTo(GetBytes(), 0);
		}
	}

	[SpecialName]
	public byte[] GetBytes()
	{
		return data;
	}

	public void SetData(byte[] value)
	{
		data = value;
	}

	void IBinaryPersistable.Serialize(BinaryWriter writer)
	{
		// Layout is an opening marker, the length-prefixed bytes, then a closing marker;
		// Deserialize rejects a stream whose markers differ.
		writer.Write((ushort)26940u);
		SerializationExtensions.WriteByteArray(writer, GetBytes());
		writer.Write((ushort)15977u);
	}

	void IBinaryPersistable.Deserialize(BinaryReader reader)
	{
		reader.ExpectUInt16(26940);
		SetData(reader.ReadByteArray());
		reader.ExpectUInt16(15977);
	}

	public override bool Equals(object obj)
	{
		SerializedData other = obj as SerializedData;
		if (other != null)
		{
			return SerializationExtensions.BytesEqual(GetBytes(), other.GetBytes());
		}
		return false;
	}

	public override int GetHashCode()
	{
		return SerializationExtensions.BytesHash(GetBytes());
	}
}
