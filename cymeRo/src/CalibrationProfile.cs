using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using cytaRia;

/// <summary>
/// Holds two flags written as raw booleans plus the calibration information and a buffer size
/// written through the shared tagged serializer.
/// </summary>
internal sealed class CalibrationProfile : ICalibratable {
    private bool isValid;
    private bool isCalibrated;
    private int bufferSize;
    private string calibrationInformation;
    private static readonly PayloadSerializer<CalibrationProfile> serializer;

    public CalibrationProfile() {
        SetBufferSize(FrameWriter.HeaderLength);
    }

    /// <summary>
    /// Tag 1 carries the calibration information as UTF-8 and tag 2 the buffer size as a four-byte
    /// int; the tags are the on-disk identity, so renumbering breaks older payloads.
    /// </summary>
    static CalibrationProfile() {
        serializer = new PayloadSerializer<CalibrationProfile>();

        // A null text is written as an empty string, so after a round trip it reads back as empty
        // rather than null.
        serializer.Register(1, (obj) => Encoding.UTF8.GetBytes(obj.GetCalibrationInformation() ?? string.Empty), (obj, val) => obj.SetCalibrationInformation(Encoding.UTF8.GetString(val)));
        serializer.Register(2, (obj) => BitConverter.GetBytes(obj.GetBufferSize()), (obj, val) => obj.SetBufferSize(BitConverter.ToInt32(val, 0)));
    }

    [SpecialName]
    public bool IsReady()
    {
        return this.isValid;
    }

    public void SetValid(bool value)
    {
        this.isValid = value;
    }

    public bool IsCalibrated
    {
        get
        {
            return this.isCalibrated;
        }
        set
        {
            this.isCalibrated = value;
        }
    }

    [SpecialName]
    public int GetBufferSize()
    {
        return this.bufferSize;
    }

    public void SetBufferSize(int value)
    {
        this.bufferSize = value;
    }

    [SpecialName]
    public string GetCalibrationInformation()
    {
        return this.calibrationInformation;
    }

    public void SetCalibrationInformation(string value)
    {
        this.calibrationInformation = value;
    }

    internal byte[] Serialize()
    {
        BinaryWriter writer = MemoryStreamBag.AquireWriter();
        // The two flags are read back in this exact order before the tagged fields, so the write
        // order must match Deserialize.
        writer.Write(this.IsReady());
        writer.Write(this.IsCalibrated);
        serializer.Write(this, writer);

        return MemoryStreamBag.Release(writer);
    }

    internal void Deserialize(byte[] buffer)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException();
        }

        using (MemoryStream ms = new MemoryStream(buffer))
        using (BinaryReader reader = new BinaryReader(ms, MemoryStreamBag.DefaultEncoding, leaveOpen: true))
        {
            this.SetValid(reader.ReadBoolean());
            this.IsCalibrated = reader.ReadBoolean();
            serializer.Read(this, reader);
        }
    }

    public override bool Equals(object obj)
    {
        CalibrationProfile other = obj as CalibrationProfile;
        if (other == null)
        {
            return false;
        }

        return  this.IsReady() == other.IsReady()              &&
                this.IsCalibrated == other.IsCalibrated        &&
                serializer.ContentEquals(this, other);
    }

    /// <summary>
    /// Combines the same three parts that Equals compares, so equal profiles hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        bool ready = this.IsReady();
        bool calibrated = this.IsCalibrated;
        return ready.GetHashCode() ^ calibrated.GetHashCode() ^ serializer.ComputeHash(this);
    }
}
