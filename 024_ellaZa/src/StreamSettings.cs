/*
 * Holds two flags, a level and a label, and converts them to and from bytes. The two flags are
 * written as leading booleans. The label and level then go through a static MemberSerializer under
 * keys 1 and 2. Equality and hashing combine the flags with that serializer's comparison and
 * checksum.
 */
using System;
using System.IO;
using System.Text;
using cytaRia;

internal sealed class StreamSettings : IFrameInfo
{
	private bool m_enabled;
	private bool m_looping;
	private int m_level;
	private string m_label;
	private static readonly MemberSerializer<StreamSettings> Members;

	public StreamSettings()
	{
		// A new instance starts with its level set to TimedPacketWriter.HeaderSize.
		this.SetLevel(TimedPacketWriter.HeaderSize);
	}

	static StreamSettings()
	{
		Members = new MemberSerializer<StreamSettings>();
		Members.Register(1,
			settings => Encoding.UTF8.GetBytes(settings.GetLabel() ?? string.Empty),
			(settings, bytes) => settings.SetLabel(new string(Encoding.UTF8.GetChars(bytes))));
		Members.Register(2,
			settings => BitConverter.GetBytes(settings.GetSequenceNumber()),
			(settings, bytes) => settings.SetLevel(BitConverter.ToInt32(bytes, 0)));
	}

	public bool IsValid()
	{
		return this.m_enabled;
	}

	public void SetEnabled(bool value)
	{
		this.m_enabled = value;
	}

	public bool IsKeyFrame()
	{
		return this.m_looping;
	}

	public void SetLooping(bool value)
	{
		this.m_looping = value;
	}

	public int GetSequenceNumber()
	{
		return this.m_level;
	}

	public void SetLevel(int value)
	{
		this.m_level = value;
	}

	public string GetLabel()
	{
		return this.m_label;
	}

	public void SetLabel(string value)
	{
		this.m_label = value;
	}

	internal byte[] ToBytes()
	{
		BinaryWriter bw = MemoryStreamBag.AquireWriter();
		bw.Write(this.IsValid());
		bw.Write(this.IsKeyFrame());
		Members.Serialize(this, bw);
		return MemoryStreamBag.Release(bw);
	}

	internal void FromBytes(byte[] data)
	{
		// The read order must match ToBytes: both booleans first, then the registered members.
		if (data == null)
			throw new CorruptDataException();

		using (var stream = new MemoryStream(data))
		using (var br = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true))
		{
			this.SetEnabled(br.ReadBoolean());
			this.SetLooping(br.ReadBoolean());
			Members.Deserialize(this, br);
		}
	}

	public override bool Equals(object obj)
	{
		var other = obj as StreamSettings;
		if (other == null)
			return false;

		return
			this.IsValid() == other.IsValid() &&
			this.IsKeyFrame() == other.IsKeyFrame() &&
			Members.AreEqual(this, other);
	}

	public override int GetHashCode()
	{
		return this.IsValid().GetHashCode() ^ this.IsKeyFrame().GetHashCode() ^ Members.ComputeChecksum(this);
	}
}
