/*
 * Holds two in-memory lists, actor heights and takes, which callers append to and read back, and
 * converts them to and from a flat binary form. Serialize writes each list as an int count
 * followed by its entries, heights first. Deserialize reads the same layout and appends onto
 * whatever the lists already hold.
 */
using System.Collections.Generic;
using System.IO;
using cytaRia;
using zalleLixSkeletonModels;

internal sealed class SkeletonDataSet : ISkeletonCatalog
{
	private List<ActorHeightData> actorHeights;
	private List<TakeData> takes;

	public SkeletonDataSet()
	{
		actorHeights = new List<ActorHeightData>();
		takes = new List<TakeData>();
	}

	public IReadOnlyList<ActorHeightData> GetActorHeights()
	{
		return actorHeights;
	}

	public void AddActorHeights(IEnumerable<ActorHeightData> items)
	{
		foreach (ActorHeightData item in items)
		{
			actorHeights.Add(item);
		}
	}

	public IReadOnlyList<TakeData> GetTakes()
	{
		return takes;
	}

	public void AddTakes(IEnumerable<TakeData> items)
	{
		foreach (TakeData item in items)
		{
			takes.Add(item);
		}
	}

	public byte[] Serialize()
	{
		BinaryWriter writer = MemoryStreamBag.AquireWriter();
		writer.Write(GetActorHeights().Count);
		foreach (ActorHeightData height in GetActorHeights())
		{
			BinaryFormatExtensions.Write(writer, height);
		}
		writer.Write(GetTakes().Count);
		foreach (TakeData take in GetTakes())
		{
			BinaryFormatExtensions.Write(writer, take);
		}
		return MemoryStreamBag.Release(writer);
	}

	public void Deserialize(byte[] data)
	{
		using (MemoryStream stream = new MemoryStream(data))
		using (BinaryReader reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true))
		{
			int heightCount = reader.ReadInt32();
			for (int i = 0; i < heightCount; i++)
			{
				actorHeights.Add(BinaryFormatExtensions.ReadActorHeightData(reader));
			}
			// Data that ends right after the heights is accepted and leaves the takes unchanged,
			// so input without a take section still loads.
			if (stream.Position >= stream.Length)
			{
				return;
			}
			int takeCount = reader.ReadInt32();
			for (int i = 0; i < takeCount; i++)
			{
				takes.Add(BinaryFormatExtensions.ReadTakeData(reader));
			}
		}
	}

	/// <summary>
	/// Equality looks only at actor heights, compared element by element in order; takes play no
	/// part.
	/// </summary>
	public override bool Equals(object obj)
	{
		SkeletonDataSet other = obj as SkeletonDataSet;
		if (other == null)
		{
			return false;
		}
		IReadOnlyList<ActorHeightData> otherHeights = other.GetActorHeights();
		if (otherHeights.Count != actorHeights.Count)
		{
			return false;
		}
		for (int i = 0; i < actorHeights.Count; i++)
		{
			if (!actorHeights[i].Equals(otherHeights[i]))
			{
				return false;
			}
		}
		return true;
	}

	public override int GetHashCode()
	{
		if (actorHeights.Count == 0)
		{
			return 0;
		}
		int hash = actorHeights[0].GetHashCode();
		for (int i = 1; i < actorHeights.Count; i++)
		{
			// XOR ignores order, so lists that Equals rejects may still share a hash, but equal
			// lists always hash the same.
			hash ^= actorHeights[i].GetHashCode();
		}
		return hash;
	}
}
