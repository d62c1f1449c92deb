/*
 * ConfigBlock holds a sensor type, an optional byte payload and a list of device entries, and
 * reads and writes them as one binary frame between two marker words. The copy constructor copies
 * the payload into a new array and wraps each source entry in a new DeviceInfo4. Saving and
 * loading both use IsValid: the list must be non-empty, contain no null, and each entry's code
 * must belong to the block's type group. SaveState checks before writing anything, while LoadState
 * checks only after the whole frame is read. Equals and GetHashCode both combine the type, the
 * payload and the entries.
 */
using System.Collections.Generic;
using System.IO;

internal sealed class ConfigBlock : IBinaryState, IFrameSourceInfo, IRawDataProvider
{
	private SensorType format;
	private byte[] rawData;

	/// <summary>
	/// Записи об устройствах, входящих в блок.
	/// </summary>
	public readonly List<DeviceInfo4> Entries = new List<DeviceInfo4>();

	public ConfigBlock()
	{
	}

	/// <summary>
	/// Создает копию указанного описателя.
	/// </summary>
	/// <param name="source">Копируемый описатель.</param>
	public ConfigBlock(IFrameSourceInfo source)
	{
		SetKind(source.GetFrameInfo());
		if (source.GetRawData() != null)
		{
			// A new array is filled, not the source's buffer reused, so later changes to either
			// block's payload stay separate; a null source payload leaves this one null.
			SetPayload(new byte[source.GetRawData().Length]);
			source.GetRawData().CopyTo(GetRawData(), 0);
		}
		foreach (ISensorCodeProvider entry in source.GetFrameList())
		{
			Entries.Add(new DeviceInfo4(entry));
		}
	}

	/// <summary>
	/// Возвращает или задает тип устройства.
	/// </summary>
	public SensorType GetFrameInfo() => format;
	public void SetKind(SensorType kind) => format = kind;

	IReadOnlyList<ISensorCodeProvider> IFrameSourceInfo.GetFrameList() => Entries;

	/// <summary>
	/// Возвращает или задает двоичные данные блока.
	/// </summary>
	public byte[] GetRawData() => rawData;
	public void SetPayload(byte[] payload) => rawData = payload;

	/// <summary>
	/// Определяет, принадлежат ли записи устройствам указанного типа.
	/// </summary>
	private bool IsValid()
	{
		// An empty block counts as invalid, so saving it throws and loading one throws.
		if (Entries.Count == 0) return false;

		foreach (DeviceInfo4 entry in Entries)
		{
			if (entry == null) return false;
			if (!ValueRangeTable.IsInGroup(entry.GetSensorCode(), GetFrameInfo())) return false;
		}
		return true;
	}

	void IBinaryState.SaveState(BinaryWriter w)
	{
		if (!IsValid()) throw new System.ArgumentException(EncryptedResourceLoader.GetString(382290336));

		// The marker values and the order type, payload, entries must match LoadState exactly.
		w.Write(unchecked((ushort)0x543C));
		w.Write(unchecked((short)GetFrameInfo()));
		BinaryGuard.WriteByteArray(w, GetRawData());
		SerializableListExtensions.WriteAll<DeviceInfo4>(Entries, w);
		w.Write(unchecked((ushort)0x3E54));
	}
	void IBinaryState.LoadState(BinaryReader r)
	{
		BinaryGuard.ExpectUInt16(r, unchecked(0x543C));

		SetKind(unchecked((SensorType)r.ReadInt16()));
		SetPayload(BinaryGuard.ReadByteArray(r));
		SerializableListExtensions.ReadAll<DeviceInfo4>(Entries, r);

		BinaryGuard.ExpectUInt16(r, unchecked(0x3E54));

		if (!IsValid()) throw new InvalidFrameException();
	}

	public override bool Equals(object obj)
	{
		return obj is ConfigBlock block
			&& GetFrameInfo() == block.GetFrameInfo()
			&& BinaryGuard.BytesEqual(GetRawData(), block.GetRawData())
			&& SerializableListExtensions.ContentEquals<DeviceInfo4>(Entries, block.Entries);
	}

	public override int GetHashCode()
	{
		// The type is widened from short, then XOR-ed with the payload and entry hashes.
		return (short)GetFrameInfo()
			^ BinaryGuard.BytesHash(GetRawData())
			^ SerializableListExtensions.XorHashCode<DeviceInfo4>(Entries);
	}
}
