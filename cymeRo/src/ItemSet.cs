using System;
using System.Collections.Generic;
using System.IO;

internal sealed class ItemSet : IBinaryState, IFrameListProvider, IRawDataProvider
{
	private byte[] rawData;

	public readonly List<BinaryContainer> Items = new List<BinaryContainer>();

	public byte[] GetRawData()
	{
		return rawData;
	}

	IReadOnlyList<IChildrenProvider> IFrameListProvider.GetFrameList()
	{
		return Items;
	}

	public ItemSet()
	{
	}

	public ItemSet(IFrameListProvider source)
	{
		if (source.GetRawData() != null)
		{
			SetData(new byte[source.GetRawData().Length]);
			source.GetRawData().CopyTo(GetRawData(), 0);
		}
		foreach (IChildrenProvider item in source.GetFrameList())
		{
			Items.Add(new BinaryContainer(item));
		}
	}

	public void SetData(byte[] data)
	{
		rawData = data;
	}

	public void SaveState(BinaryWriter writer)
	{
		writer.Write((ushort)26684);
		BinaryGuard.WriteByteArray(writer, GetRawData());
		SerializableListExtensions.WriteAll<BinaryContainer>(Items, writer);
		writer.Write((ushort)15976);
	}

	public void LoadState(BinaryReader reader)
	{
		BinaryGuard.ExpectUInt16(reader, 26684);
		SetData(BinaryGuard.ReadByteArray(reader));
		SerializableListExtensions.ReadAll<BinaryContainer>(Items, reader);
		BinaryGuard.ExpectUInt16(reader, 15976);
	}

	public override bool Equals(object obj)
	{
		ItemSet other = obj as ItemSet;
		if (other == null)
		{
			return false;
		}
		return BinaryGuard.BytesEqual(GetRawData(), other.GetRawData()) && SerializableListExtensions.ContentEquals<BinaryContainer>(Items, other.Items);
	}

	public override int GetHashCode()
	{
		int hash = BinaryGuard.BytesHash(GetRawData());
		return hash ^ SerializableListExtensions.XorHashCode<BinaryContainer>(Items);
	}
}
