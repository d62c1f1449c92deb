/*
 * Holds a three-dimensional size and persists it. Serialize writes width, height and depth as
 * Int32 values followed by the member-serialized fields, and Deserialize reads them back in the
 * same order. The IRectangle getters map onto these values as they stand: GetLeft is width, GetTop
 * is height, GetRight is depth and GetBottom is the byte count.
 */
using cytaRia;
using cytaRia.Imaging;
using System.IO;

internal sealed class VolumeDescriptor : IRectangle
{
    private int width;
    private int height;
    private int depth;
    private static readonly MemberSerializer<VolumeDescriptor> serializer;

    static VolumeDescriptor()
    {
        serializer = new MemberSerializer<VolumeDescriptor>();
    }

    public int GetLeft()
    {
        return this.width;
    }

    public void SetWidth(int width)
    {
        this.width = width;
    }

    public int GetTop()
    {
        return this.height;
    }

    public void SetHeight(int height)
    {
        this.height = height;
    }

    public int GetRight()
    {
        return this.depth;
    }

    public void SetDepth(int depth)
    {
        this.depth = depth;
    }

    public int GetBottom()
    {
        // The arguments are passed as width, depth, height to match the parameter order of
        // ComputeByteCount.
        return VolumeDescriptor.ComputeByteCount(this.GetLeft(), this.GetRight(), this.GetTop());
    }

    public static int ComputeByteCount(int width, int depth, int height)
    {
        int num = width;
        int num2 = depth;
        // Counts three bytes per element, so width 4, depth 5 and height 6 give 4*5*6*3 = 360.
        return num * num2 * height * 3;
    }

    internal byte[] Serialize()
    {
        BinaryWriter binaryWriter = MemoryStreamBag.AquireWriter();
        binaryWriter.Write(this.GetLeft());
        binaryWriter.Write(this.GetTop());
        binaryWriter.Write(this.GetRight());
        VolumeDescriptor.serializer.Serialize(this, binaryWriter);
        return MemoryStreamBag.Release(binaryWriter);
    }

    internal void Deserialize(byte[] bytes)
    {
        // A null array throws CorruptDataException before anything is read.
        using (BinaryReader binaryReader = new BinaryReader(new MemoryStream(bytes ?? throw new CorruptDataException(), false), MemoryStreamBag.DefaultEncoding))
        {
            this.SetWidth(binaryReader.ReadInt32());
            this.SetHeight(binaryReader.ReadInt32());
            this.SetDepth(binaryReader.ReadInt32());
            VolumeDescriptor.serializer.Deserialize(this, binaryReader);
        }
    }

    public override bool Equals(object obj)
    {
        VolumeDescriptor other = obj as VolumeDescriptor;
        bool result;
        if (other == null)
        {
            result = false;
        }
        else
        {
            result = (this.GetLeft() == other.GetLeft() && this.GetTop() == other.GetTop() && this.GetRight() == other.GetRight() && VolumeDescriptor.serializer.AreEqual(this, other));
        }
        return result;
    }

    public override int GetHashCode()
    {
        // The hash XORs the three sizes with the member checksum, so swapping two sizes gives the
        // same hash.
        int num = this.GetLeft();
        num ^= this.GetTop();
        num ^= this.GetRight();
        num ^= VolumeDescriptor.serializer.ComputeChecksum(this);
        return num;
    }
}
