/*
 * Holds a recording's channel, session GUID and start time, reads and writes them as binary behind
 * a leading tag in a fixed order, and gives value equality over those three fields.
 */
using System.IO;

internal sealed class RecordingHeader : IBinaryState
{
    /// <summary>
    /// SaveState writes this first and LoadState passes it to BinaryGuard.ExpectUInt32 before
    /// reading any field, so the stream must begin with it.
    /// </summary>
    private const uint HeaderTag = 1449742441u;

    private short m_channel;
    private System.Guid m_sessionId;
    private System.DateTime m_startTime;

    public short GetChannel() => m_channel;

    public void SetChannel(short value)
    {
        m_channel = value;
    }

    public System.Guid GetSessionId() => m_sessionId;

    public void SetSessionId(System.Guid value)
    {
        m_sessionId = value;
    }

    public System.DateTime GetStartTime() => m_startTime;

    public void SetStartTime(System.DateTime value)
    {
        m_startTime = value;
    }

    public void SaveState(BinaryWriter w)
    {
        w.Write(HeaderTag);

        w.Write(GetChannel());
        BinaryGuard.WriteByteArray(w, GetSessionId().ToByteArray());
        // ToBinary packs the ticks and the DateTimeKind into one Int64, and FromBinary in
        // LoadState restores both.
        w.Write(GetStartTime().ToBinary());
    }

    public void LoadState(BinaryReader r)
    {
        // Reads must follow SaveState's order exactly: tag, then Int16 channel, then GUID bytes,
        // then Int64 time.
        BinaryGuard.ExpectUInt32(r, HeaderTag);

        SetChannel(r.ReadInt16());
        byte[] sessionBytes = BinaryGuard.ReadByteArray(r);
        // The Guid byte-array constructor throws ArgumentException unless it gets exactly 16
        // bytes.
        SetSessionId(new System.Guid(sessionBytes));
        SetStartTime(System.DateTime.FromBinary(r.ReadInt64()));
    }


    #region Equality members

    public override bool Equals(object obj)
    {
        var value = obj as RecordingHeader;

        if (value == null)
        {
            return false;
        }

        return
            GetChannel() == value.GetChannel() &&
            GetSessionId() == value.GetSessionId() &&
            GetStartTime() == value.GetStartTime();
    }

    public override int GetHashCode()
    {
        return GetChannel() ^
            GetSessionId().GetHashCode() ^
            GetStartTime().GetHashCode();
    }

    #endregion  // Equality members
}
