using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Security.Principal;

/// <summary>
/// This held information about one sample recorded.
/// </summary>
internal sealed class CaptureMetadata
    : IBinaryState, IRecordingInfo, IRawDataProvider
{
    private CaptureOptions captureOptions;
    private double framesPerSecond;
    private string recordingId;
    private byte[] depthOptions;
    public readonly List<double?> Samples = new List<double?>();
    public readonly List<ConfigBlock> Segments = new List<ConfigBlock>();

    /// <summary>
    /// Initializes new instance of the <see cref="CaptureMetadata" /> class.
    /// </summary>
    public CaptureMetadata()
    {
        // The default identifier is the current Windows account SID; it stays null if no identity
        // or SID is available.
        var current = WindowsIdentity.GetCurrent();
        if (current != null)
        {
            string userId;
            try
            {
                userId = current.User?.Value;
            }
            catch (NotImplementedException)
            {
                // Mono has no SIDs; the account name identifies the user there.
                userId = current.Name;
            }
            if (userId != null)
            {
                this.SetRecordingId(userId);
            }
        }
    }

    /// <summary>
    /// Initializes new instance of the <see cref="CaptureMetadata" /> class as a copy of another one.
    /// </summary>
    public CaptureMetadata(IRecordingInfo other)
    {
        // Copies the identifier.
        this.SetRecordingId(other.GetRecordingId());
        if (other.GetRawData() != null)
        {
            // The raw payload is copied into a new array, so later changes to the source's array
            // do not reach this copy.
            this.SetPayload(new byte[other.GetRawData().Length]);
            other.GetRawData().CopyTo(this.GetRawData(), 0);
        }
        this.FramesPerSecond = other.FramesPerSecond;
        this.SetSettings(other.GetSettings());
        // Frame times are copied one by one, keeping null entries and their order.
        foreach (double? option in other.GetFrameTimes())
        {
            this.Samples.Add(option);
        }
        foreach (IFrameSourceInfo actor in other.GetFrameEntries())
        {
            // Each frame entry is wrapped in a new ConfigBlock rather than sharing the source's
            // objects.
            this.Segments.Add(new ConfigBlock(actor));
        }
    }

    private static readonly string MachinePrefix = EncryptedResourceLoader.GetString(382291526);

    public CaptureOptions GetSettings()
    {
        return this.captureOptions;
    }

    public void SetSettings(CaptureOptions value)
    {
        this.captureOptions = value;
    }

    /// <summary>
    /// Gets or sets the frame rate of the sample involved.
    /// </summary>
    public double FramesPerSecond
    {
        get { return this.framesPerSecond; }
        set { this.framesPerSecond = value; }
    }

    public string GetRecordingId()
    {
        return this.recordingId;
    }

    public void SetRecordingId(string value)
    {
        this.recordingId = value;
    }

    public static bool StartsWithPrefix(string recordingId)
    {
        // A null name never matches; the comparison ignores case and culture.
        return recordingId != null && recordingId.StartsWith(MachinePrefix, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Creates a new identifier from a new GUID, optionally preceded by the prefix.
    /// </summary>
    /// <returns>The new identifier.</returns>
    public static string CreateId(bool supportsLocalMachine)
    {
        // Without the machine prefix the identifier is the GUID text alone.
        return (supportsLocalMachine ? MachinePrefix : string.Empty) + Guid.NewGuid().ToString(EncryptedResourceLoader.GetString(382318720), CultureInfo.InvariantCulture);
    }

    public byte[] GetRawData()
    {
        return this.depthOptions;
    }

    public void SetPayload(byte[] value)
    {
        this.depthOptions = value;
    }

    /// <summary>
    /// Writes the binary presentation of this class to the stream.
    /// </summary>
    /// <param name="writer">Writer to write binary data into.</param>
    public void SaveState(BinaryWriter writer)
    {
        // Leading marker value; LoadState checks the same value, so both methods must change
        // together.
        writer.Write((ushort)18492);
        // Settings are stored as a 16-bit value, so an enum value outside the short range would
        // not round-trip.
        writer.Write((short)this.GetSettings());
        writer.Write(this.FramesPerSecond);
        BinaryGuard.WriteByteArray(writer, this.GetRawData());
        BinaryGuard.WriteNullableDoubles(this.Samples, writer);
        SerializableListExtensions.WriteAll<ConfigBlock>(this.Segments, writer);
        // The identifier is written after the lists; reading must follow exactly the same field
        // order.
        writer.Write(this.GetRecordingId());
        // Trailing marker that LoadState checks last to detect a truncated or misaligned record.
        writer.Write((ushort)15944);
    }

    /// <summary>
    /// Reads the data in the binary presentation from the specified stream into this class.
    /// </summary>
    /// <param name="reader">Reader to read binary data with.</param>
    public void LoadState(BinaryReader reader)
    {
        // Fields are read in the same order SaveState writes them, bracketed by the same two
        // marker values.
        BinaryGuard.ExpectUInt16(reader, 18492);
        this.SetSettings((CaptureOptions)reader.ReadInt16());
        this.FramesPerSecond = reader.ReadDouble();
        this.SetPayload(BinaryGuard.ReadByteArray(reader));
        // Frame times and segments are read into the existing lists, so any entries already
        // present are not cleared here.
        BinaryGuard.ReadNullableDoubles(this.Samples, reader);
        SerializableListExtensions.ReadAll<ConfigBlock>(this.Segments, reader);
        this.SetRecordingId(reader.ReadString());
        BinaryGuard.ExpectUInt16(reader, 15944);
    }

    /// <summary>
    /// Checks whether the object is equal to another object.
    /// </summary>
    /// <param name="obj">Object to check equality with.</param>
    /// <returns>true, if the object is equal to another object, and false otherwise.</returns>
    public override bool Equals(object obj)
    {
        var other = obj as CaptureMetadata;
        if (other == null)
        {
            return (false);
        }

        // The identifier is not compared, so two recordings that differ only in user or file name
        // count as equal.
        return (
            this.GetSettings() == other.GetSettings() &&
            this.FramesPerSecond == other.FramesPerSecond &&
            BinaryGuard.BytesEqual(this.GetRawData(), other.GetRawData()) &&
            BinaryGuard.NullableDoublesEqual(this.Samples, other.Samples) &&
            SerializableListExtensions.ContentEquals<ConfigBlock>(this.Segments, other.Segments));
    }

    /// <summary>
    /// Gets the hash code value for this instance.
    /// </summary>
    /// <returns>A 32-bit signed integer value, representing the hash code.</returns>
    public override int GetHashCode()
    {
        var captureOptions = this.GetSettings();
        var framesPerSecond = this.FramesPerSecond;
        // XOR of the same fields Equals compares, leaving out the identifier so equal objects
        // still hash alike.
        return ((short)captureOptions) ^
            framesPerSecond.GetHashCode() ^
            BinaryGuard.BytesHash(this.GetRawData()) ^
            BinaryGuard.NullableDoublesHash(this.Samples) ^
            SerializableListExtensions.XorHashCode<ConfigBlock>(this.Segments);
    }

    IReadOnlyList<double?> IRecordingInfo.GetFrameTimes()
    {
        return this.Samples;
    }

    IReadOnlyList<IFrameSourceInfo> IRecordingInfo.GetFrameEntries()
    {
        return this.Segments;
    }
}
