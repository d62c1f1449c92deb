/// <summary>
/// Holds three statistical values plus sample and error counts, and converts them to and from
/// bytes, compares them and hashes them. A shared MemberSerializer also takes part in
/// serialization, equality and hashing. Each of those methods must therefore name the same five
/// fields alongside it.
/// </summary>
internal sealed class StatisticsSnapshot
{
    private zalleLixMath.StatisticalValue primary;
    private zalleLixMath.StatisticalValue secondary;
    private zalleLixMath.StatisticalValue tertiary;

    private int sampleCount;
    private int errorCount;

    private readonly static MemberSerializer<StatisticsSnapshot> format = new MemberSerializer<StatisticsSnapshot>();

    public zalleLixMath.StatisticalValue Primary()
    {
        var result = primary;
        return result;
    }

    public void SetPrimary(zalleLixMath.StatisticalValue primary)
    {
        this.primary = primary;
    }

    public zalleLixMath.StatisticalValue Secondary()
    {
        var result = secondary;
        return result;
    }

    public void SetSecondary(zalleLixMath.StatisticalValue secondary)
    {
        this.secondary = secondary;
    }

    public zalleLixMath.StatisticalValue Tertiary()
    {
        var result = tertiary;
        return result;
    }

    public void SetTertiary(zalleLixMath.StatisticalValue tertiary)
    {
        this.tertiary = tertiary;
    }

    public int SampleCount()
    {
        var result = sampleCount;
        return result;
    }

    public void SetSampleCount(int sampleCount)
    {
        this.sampleCount = sampleCount;
    }

    public int ErrorCount()
    {
        var result = errorCount;
        return result;
    }

    public void SetErrorCount(int errorCount)
    {
        this.errorCount = errorCount;
    }

    /// <summary>
    /// The field order here is the byte layout: three statistics, sample count, error count, then
    /// the serializer's part. FromBytes reads them back in exactly this order.
    /// </summary>
    public byte[] ToBytes()
    {
        var writer = cytaRia.MemoryStreamBag.AquireWriter();

        SerializationExtensions.WriteStatistics(writer, primary);
        SerializationExtensions.WriteStatistics(writer, secondary);
        SerializationExtensions.WriteStatistics(writer, tertiary);

        writer.Write(sampleCount);
        writer.Write(errorCount);

        format.Serialize(this, writer);

        return cytaRia.MemoryStreamBag.Release(writer);
    }

    public void FromBytes(byte[] bytes)
    {
        using (var stream = new System.IO.MemoryStream(bytes))
        using (var reader = new System.IO.BinaryReader(stream, cytaRia.MemoryStreamBag.DefaultEncoding, true))
        {
            primary = SerializationExtensions.ReadStatistics(reader);
            secondary = SerializationExtensions.ReadStatistics(reader);
            tertiary = SerializationExtensions.ReadStatistics(reader);

            // If the bytes end early, ReadInt32 throws after the three statistics have already
            // been overwritten, so a failed read leaves the object partly updated.
            sampleCount = reader.ReadInt32();
            errorCount = reader.ReadInt32();

            format.Deserialize(this, reader);
        }
    }

    public override bool Equals(object obj)
    {
        var other = obj as StatisticsSnapshot;
        if(other == null) return false;

        // A field added to the class must also be added here, in GetHashCode and in both byte
        // methods. Otherwise equal snapshots could hash differently, or data could be lost in a
        // round trip.
        return
            primary == other.primary &&
            secondary == other.secondary &&
            tertiary == other.tertiary &&
            sampleCount == other.sampleCount &&
            errorCount == other.errorCount &&
            format.AreEqual(this, other);
    }

    public override int GetHashCode()
    {
        // XOR lets equal values cancel, so sampleCount 5 together with errorCount 5 contributes 0
        // to the hash.
        var result =
            primary.GetHashCode() ^
            secondary.GetHashCode() ^
            tertiary.GetHashCode() ^
            sampleCount ^
            errorCount ^
            format.ComputeChecksum(this);

        return result;
    }
}
