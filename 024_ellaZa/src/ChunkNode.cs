/*
 * A segment record holding a track kind, an optional payload and a list of MetadataRecord
 * children. It can be built as a copy of any IFrameContainer, written to and read from a binary
 * layout framed by a start marker and an end marker, and compared by value. Valid is checked both
 * before writing and after reading, so the same rule applies in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal sealed class ChunkNode : IBinaryPersistable, IFrameContainer, IByteSource
{
	private TrackKind m_version;
	private byte[] m_deviceSerialNumber;
	public readonly List<MetadataRecord> children = new List<MetadataRecord>();

	public ChunkNode()
	{
	}

	public ChunkNode(IFrameContainer src)
	{
		this.SetId(src.GetFormat());
		// The payload is copied into a new array rather than shared, and a null payload stays
		// null.
		if (src.GetBytes() != null)
		{
			this.SetPayload(new byte[src.GetBytes().Length]);
			src.GetBytes().CopyTo(this.GetBytes(), 0);
		}
		foreach (IKeyedItem sensor in src.GetItems())
		{
			this.children.Add(new MetadataRecord(sensor));
		}
	}

	public TrackKind GetFormat()
	{
		return this.m_version;
	}

	public void SetId(TrackKind value)
	{
		this.m_version = value;
	}

	public byte[] GetBytes()
	{
		return this.m_deviceSerialNumber;
	}

	public void SetPayload(byte[] value)
	{
		this.m_deviceSerialNumber = value;
	}

	void IBinaryPersistable.Serialize(BinaryWriter bw)
	{
		if (!this.Valid())
			throw new ArgumentException("Valid ODT file is required");

		// Start marker; Deserialize expects this exact value first.
		bw.Write((ushort)21564);

		bw.Write((short)this.GetFormat());

		SerializationExtensions.WriteByteArray(bw, this.GetBytes());

		ListSerializationExtensions.WriteAll(this.children, bw);

		// End marker, checked last by Deserialize.
		bw.Write((ushort)15956);
	}

	void IBinaryPersistable.Deserialize(BinaryReader br)
	{
		SerializationExtensions.ExpectUInt16(br, (ushort)21564);

		// Fields are read in the same order Serialize writes them: kind, payload, children.
		this.SetId((TrackKind)br.ReadInt16());
		this.SetPayload(SerializationExtensions.ReadByteArray(br));

		ListSerializationExtensions.ReadAll(this.children, br);

		SerializationExtensions.ExpectUInt16(br, (ushort)15956);

		// Validity is checked only after the whole record, including the end marker, has been
		// read.
		if (!this.Valid())
			throw new CorruptDataException();
	}

	/// <summary>
	/// A node is valid only if it has at least one child, no child is null, and every child's band
	/// is allowed for this node's track kind by BandTable.
	/// </summary>
	private bool Valid()
	{
		if (this.children.Count == 0)
			return false;
		foreach (MetadataRecord record in this.children)
		{
			if (record == null)
				return false;
			if (!BandTable.IsInBand(record.GetBand(), this.GetFormat()))
				return false;
		}

		return true;
	}

	public override bool Equals(object obj)
	{
		var other = obj as ChunkNode;
		if (other == null)
			return false;

		return
			this.GetFormat() == other.GetFormat() &&
			SerializationExtensions.BytesEqual(this.GetBytes(), other.GetBytes()) &&
			ListSerializationExtensions.SequenceEqualItems(this.children, other.children);
	}

	public override int GetHashCode()
	{
		// XORs the same three parts that Equals compares, so equal nodes hash alike.
		return (short)this.GetFormat() ^ SerializationExtensions.BytesHash(this.GetBytes()) ^ ListSerializationExtensions.GetItemsHash(this.children);
	}

	IReadOnlyList<IKeyedItem> IFrameContainer.GetItems()
	{
		return this.children;
	}
}
