/*
 * Writes an object's registered members as a sequence of records, each an int id, an int byte
 * length and the bytes, closed by a zero id, and reads such a sequence back into an existing
 * object. Each member must be registered before Serialize, Deserialize, AreEqual or
 * ComputeChecksum is called, since all four walk the same list of getter and setter pairs. Records
 * whose id has no registration are read and skipped. The file also holds a drawer whose methods do
 * nothing and a factory that builds a new WpfJpegCodec on each call.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;

sealed class MemberSerializer<T> where T : class
{
    struct FieldEntry
    {
        public int Id;
        public Func<T, byte[]> Getter;
        public Action<T, byte[]> Setter;
    }

    readonly List<FieldEntry> _defs = new List<FieldEntry>();

    public MemberSerializer()
    {
    }

    public void Register(int packetId, Func<T, byte[]> readCallback, Action<T, byte[]> writeCallback)
    {
        // Ids must be unique so that FindById maps a record to one setter; a repeated id throws
        // and leaves the list unchanged.
        var existing = FindById(packetId);
        if (existing != null)
            throw new ArgumentException("Packet ID already defined; " + packetId, nameof(packetId));
        var newDef = new FieldEntry
        {
            Id = packetId,
            Getter = readCallback,
            Setter = writeCallback
        };
        _defs.Add(newDef);
    }

    public void Serialize(T src, BinaryWriter bw)
    {
        FieldEntry def;
        byte[] data;
        foreach (var def1 in this._defs)
        {
            def = def1;
            data = def.Getter(src);
            bw.Write(def.Id);
            bw.Write(data.Length);
            bw.Write(data);
        }
        // A zero id ends the record list. For two fields of 3 and 5 bytes the output is 8+3+8+5+4
        // = 28 bytes.
        bw.Write(0);
    }

    public void Deserialize(T dst, BinaryReader br)
    {
        for (;;)
        {
            var id = ReadID(br);
            // A null id means the stream ended cleanly at a record boundary, so input without the
            // terminator is also accepted.
            if (id == null || id <= 0)
                break;
            var size = br.ReadInt32();
            if (size < 0)
                throw new CorruptDataException();
            var stream = br.BaseStream;
            // On seekable streams the length is checked against the remaining bytes before the
            // buffer is allocated.
            if (stream.CanSeek && size > stream.Length - stream.Position)
                throw new CorruptDataException();
            var data = new byte[size];
            if (br.Read(data, 0, size) != size)
                throw new CorruptDataException();
            var existing = FindById(id.Value);
            if (existing != null)
                existing.Value.Setter(dst, data);
        }
    }

    public bool AreEqual(T left, T right)
    {
        if (left == null)
            return right == null;
        if (right == null)
            return false;
        foreach (var def in _defs)
        {
            var ldata = def.Getter(left);
            var rdata = def.Getter(right);
            if (!SerializationExtensions.BytesEqual(ldata, rdata))
                return false;
        }
        return true;
    }

    public int ComputeChecksum(T src)
    {
        if (src == null)
            return 0;
        var hash = 0;
        foreach (var def in _defs)
        {
            var data = def.Getter(src);
            // XOR makes the result independent of registration order, and two equal field hashes
            // cancel each other out.
            hash = hash ^ SerializationExtensions.BytesHash(data);
        }
        return hash;
    }

    private FieldEntry? FindById(int packetId)
    {
        // The nullable cast lets FirstOrDefault return null rather than a default entry with id 0.
        return _defs.Where(def => def.Id == packetId).Select(def => (FieldEntry?)def).FirstOrDefault();
    }

    private int? ReadID(BinaryReader br)
    {
        var b = new byte[4];
        var readbytes = br.Read(b, 0, b.Length);
        if (readbytes == 0)
            return null;
        if (readbytes != b.Length)
            throw new CorruptDataException();
        return BitConverter.ToInt32(b, 0);
    }
}


sealed class PlaceholderProcessor : IImageDrawer
{
    public void Draw(SerializedData a, int _sampleOffset, int _numSamples)
    {
    }

    public void DrawIndexed(SerializedData a, IReadOnlyList<int> _arrayElems)
    {
    }

    public void DrawMapped(SerializedData a, Func<int, int> _readValue, int _numReads)
    {
    }
}

sealed class DefaultFactory : IConverterHost
{
    private readonly bool _builtInFilter;

    public DefaultFactory(bool _bif = true)
    {
        _builtInFilter = _bif;
    }

    public IBitmapEncoder GetConverter()
    {
        return new WpfJpegCodec(_builtInFilter);
    }
}
