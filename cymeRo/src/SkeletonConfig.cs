/*
 * Holds a skeleton model together with a maximum actor count and a maximum data size. It
 * serializes to bytes and back by writing only the model as an Int32. FromBytes re-runs the same
 * initialization as the constructor, so the limits are recomputed, not read from the bytes.
 * Equality and hashing depend only on the model.
 */
using System;
using System.IO;
using cytaRia;
using zalleLixSkeletonModels;

internal sealed class SkeletonConfig : ISkeletonSource
{
    private SkeletonModel m_Model;
    private int m_MaxDataSize;
    private int m_MaxActors;

    public SkeletonConfig(SkeletonModel model)
    {
        Initialize(model);
    }

    public SkeletonModel GetSkeletonModel()
    {
        return m_Model;
    }

    public void SetModel(SkeletonModel model)
    {
        m_Model = model;
    }

    public int GetMaxDataSize()
    {
        return m_MaxDataSize;
    }

    public void SetMaxDataSize(int value)
    {
        m_MaxDataSize = value;
    }

    public int GetMaxActors()
    {
        return m_MaxActors;
    }

    public void SetMaxActors(int value)
    {
        m_MaxActors = value;
    }

    internal byte[] ToBytes()
    {
        var ms = MemoryStreamBag.AquireWriter();
        // Only the model goes into the bytes, as an Int32, matching the single ReadInt32 in
        // FromBytes.
        ms.Write((Int32)GetSkeletonModel());
        return MemoryStreamBag.Release(ms);
    }

    internal void FromBytes(byte[] p_Bytes)
    {
        // Null input throws InvalidFrameException. Fewer than four bytes makes ReadInt32 throw
        // EndOfStreamException, and bytes past the first four are ignored.
        if (p_Bytes == null)
        {
            throw new InvalidFrameException();
        }
        using (var ms = new MemoryStream(p_Bytes))
        {
            // The reader leaves the stream open, but the outer using disposes the stream anyway.
            using (var br = new BinaryReader(ms, MemoryStreamBag.DefaultEncoding, true))
            {
                Int32 Model = br.ReadInt32();
                // The raw int is cast without a range check, so any value becomes a SkeletonModel.
                Initialize((SkeletonModel)Model);
            }
        }
    }

    private void Initialize(SkeletonModel model)
    {
        SetModel(model);
        SetMaxActors(SkeletonBinaryWriter.GetMaxPossibleActors(default(SkeletonModel)));
        SetMaxDataSize(SkeletonBinaryWriter.GetMaxDataSizeInBytes(default(SkeletonModel)));
    }

    public override bool Equals(object obj)
    {
        var o = obj as SkeletonConfig;
        if (o == null)
        {
            return false;
        }
        // The two limits are ignored, so configs with the same model are equal even if their
        // limits were changed through the setters.
        return GetSkeletonModel() == o.GetSkeletonModel();
    }

    public override int GetHashCode()
    {
        // Hashes the model alone, consistent with Equals.
        return GetSkeletonModel().GetHashCode();
    }
}
