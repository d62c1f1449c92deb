/*
 * Holds a raw byte payload plus an ordered list of ByteBlock items, and saves or loads both in a
 * binary layout framed by two 16-bit marker values. It can also be built as a copy of another
 * children provider. Equality and the hash code are both computed from the payload bytes and the
 * item list.
 */
using System.Collections.Generic;
using System.IO;

internal sealed class BinaryContainer : IBinaryState, IChildrenProvider, IRawDataProvider
{
	private byte[] _payload;

	public readonly List<ByteBlock> Items = new List<ByteBlock>();

	public BinaryContainer()
	{
	}

	/// <summary>
	/// The payload is copied into a new array, so later changes to the source array do not reach
	/// this container; a null payload stays null. Each child is wrapped in a new ByteBlock.
	/// </summary>
	public BinaryContainer(IChildrenProvider message)
	{
		if (message.GetRawData() != null)
		{
			SetPayloadBytes(new byte[message.GetRawData().Length]);
			message.GetRawData().CopyTo(GetRawData(), 0);
		}
		foreach (IRawDataProvider value in message.GetChildren())
		{
			Items.Add(new ByteBlock(value));
		}
	}

	public byte[] GetRawData()
	{
		return _payload;
	}

	public void SetPayloadBytes(byte[] value)
	{
		_payload = value;
	}

	void IBinaryState.SaveState(BinaryWriter stream)
	{
		// The start and end markers, with the payload and items between them, must match LoadState
		// in value and order, or loading fails at an ExpectUInt16 check.
		stream.Write((ushort)29756);
		BinaryGuard.WriteByteArray(stream, GetRawData());
		SerializableListExtensions.WriteAll<ByteBlock>(Items, stream);
		stream.Write((ushort)15988);
	}

	void IBinaryState.LoadState(BinaryReader stream)
	{
		BinaryGuard.ExpectUInt16(stream, 29756);
		SetPayloadBytes(BinaryGuard.ReadByteArray(stream));
		SerializableListExtensions.ReadAll<ByteBlock>(Items, stream);
		BinaryGuard.ExpectUInt16(stream, 15988);
	}

	public override bool Equals(object obj)
	{
		BinaryContainer container = obj as BinaryContainer;
		if (container == null)
		{
			return false;
		}
		if (!BinaryGuard.BytesEqual(GetRawData(), container.GetRawData()))
		{
			return false;
		}
		return SerializableListExtensions.ContentEquals<ByteBlock>(Items, container.Items);
	}

	public override int GetHashCode()
	{
		// XORs the payload hash with the list hash, using the same two parts Equals compares, so
		// equal containers hash alike.
		int hash = BinaryGuard.BytesHash(GetRawData());
		return hash ^ SerializableListExtensions.XorHashCode<ByteBlock>(Items);
	}

	IReadOnlyList<IRawDataProvider> IChildrenProvider.GetChildren()
	{
		return Items;
	}
}
