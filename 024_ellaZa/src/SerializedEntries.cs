/*
 * Holds a byte array plus a list of record sets and persists both between two marker values. The
 * copy constructor copies the source's bytes and wraps each of the source's skeleton groups in a
 * new BinaryRecordSet. The same items list is exposed back through the skeleton-batch interface.
 * Equality needs both the bytes and the items to match.
 */
using ellaZa.Codecs;
using System;
using System.IO;

internal sealed class SerializedEntries : IBinaryPersistable, ISkeletonBatch, IByteSource
{
	private byte[] data;

	public readonly System.Collections.Generic.List<BinaryRecordSet> items = new System.Collections.Generic.List<BinaryRecordSet>();

	public SerializedEntries()
	{
	}

	public SerializedEntries(ISkeletonBatch source)
	{
		if (source.GetBytes() != null)
		{
			SetData(new byte[source.GetBytes().Length]);
			source.GetBytes().CopyTo(GetBytes(), 0);
		}
		foreach (ISkeletonGroup item in source.GetSkeletons())
		{
			items.Add(new BinaryRecordSet(item));
		}
	}

	[System.Runtime.CompilerServices.SpecialName]
	public byte[] GetBytes()
	{
		return data;
	}

	public void SetData(byte[] value)
	{
		data = value;
	}

	public void Serialize(BinaryWriter writer)
	{
		// Writes a marker, the length-prefixed bytes, all items, then a closing marker;
		// Deserialize reads in the same order and checks both markers.
		writer.Write((ushort)26684u);
		SerializationExtensions.WriteByteArray(writer, GetBytes());
		ListSerializationExtensions.WriteAll(items, writer);
		writer.Write((ushort)15976u);
	}

	public void Deserialize(BinaryReader reader)
	{
		reader.ExpectUInt16(26684);
		SetData(reader.ReadByteArray());
		ListSerializationExtensions.ReadAll(items, reader);
		reader.ExpectUInt16(15976);
	}

	public override bool Equals(object obj)
	{
		SerializedEntries other = obj as SerializedEntries;
		if (other != null)
		{
			if (SerializationExtensions.BytesEqual(GetBytes(), other.GetBytes()))
			{
				return ListSerializationExtensions.SequenceEqualItems(items, other.items);
			}
			return false;
		}
		return false;
	}

	public override int GetHashCode()
	{
		return SerializationExtensions.BytesHash(GetBytes()) ^ ListSerializationExtensions.GetItemsHash(items);
	}

	System.Collections.Generic.IReadOnlyList<ISkeletonGroup> ISkeletonBatch.GetSkeletons()
	{
		// Returns the live items list, not a copy, so later changes to items show through the
		// interface.
		return items;
	}
}
