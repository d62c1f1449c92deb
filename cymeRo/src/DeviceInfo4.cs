/*
 * Holds a device's identity: sensor code, model, name, key/value properties and an optional raw
 * payload. It can be built by copying from another IDeviceInfo or ISensorCodeProvider. Its state
 * is written to and read from a binary stream in a fixed field order, with a marker value before
 * and after the fields. Equality and hashing use all five fields and treat null strings as empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using cytaRia;

internal sealed class DeviceInfo4 : IBinaryState, ISensorCodeProvider, IRawDataProvider, IDeviceInfo
{
    private short sensorCode;
    private string deviceModel;
    private string deviceName;
    private byte[] payload;

    /// <summary>
    /// A public mutable list that both copy constructors add to and that LoadState passes to
    /// ReadKeyValuePairs.
    /// </summary>
    public readonly List<KeyValuePair<string, string>> Properties = new List<KeyValuePair<string, string>>();
    public DeviceInfo4()
    {
    }

    /// <summary>
    /// A null source is accepted and leaves every field at its default. The sensor code and payload
    /// are not copied from this kind of source.
    /// </summary>
    public DeviceInfo4(IDeviceInfo deviceIdentification)
    {
        if(deviceIdentification != null)
        {
            this.DeviceModel = deviceIdentification.DeviceModel;
            this.SetDeviceName(deviceIdentification.GetDeviceName());
            this.Properties.AddRange(deviceIdentification.DeviceProperties);
        }
    }

    /// <summary>
    /// Unlike the other copy constructor, this one uses the source without a null check. The raw
    /// data is copied into a new array of the same length, so the payload is not the array returned
    /// by the source's GetRawData.
    /// </summary>
    public DeviceInfo4(ISensorCodeProvider deviceIdentification)
    {
        if (deviceIdentification.GetRawData() != null)
        {
            this.SetPayload(new byte[deviceIdentification.GetRawData().Length]);
            deviceIdentification.GetRawData().CopyTo(this.GetRawData(), 0);
        }
        this.DeviceModel = deviceIdentification.DeviceModel;
        this.SetSensorCode(deviceIdentification.GetSensorCode());
        this.SetDeviceName(deviceIdentification.GetDeviceName());
        foreach (KeyValuePair<string, string> prop in deviceIdentification.DeviceProperties)
            this.Properties.Add(prop);
    }

    public short GetSensorCode() => this.sensorCode;

    public void SetSensorCode(short value) => this.sensorCode = value;

    public string DeviceModel
    {
        get => this.deviceModel;
        set => this.deviceModel = value;
    }

    public string GetDeviceName() => this.deviceName;

    public void SetDeviceName(string value) => this.deviceName = value;

    IEnumerable<KeyValuePair<string, string>> IDeviceInfo.DeviceProperties
    {
        get => this.Properties;
    }

    public byte[] GetRawData() => this.payload;

    public void SetPayload(byte[] value) => this.payload = value;

    void IBinaryState.SaveState(BinaryWriter writer)
    {
        // The write order must match LoadState exactly: leading marker, sensor code, model, name,
        // properties, payload, trailing marker. A null model or name is written as an empty
        // string, so it reads back as empty rather than null.
        writer.Write((ushort)18748);
        writer.Write(GetSensorCode());
        writer.Write(DeviceModel ?? string.Empty);
        writer.Write(GetDeviceName() ?? string.Empty);
        BinaryGuard.WriteKeyValuePairs(this.Properties, writer);
        BinaryGuard.WriteByteArray(writer, GetRawData());
        writer.Write((ushort)15945);
    }

    void IBinaryState.LoadState(BinaryReader reader)
    {
        // Reads the fields in the same order SaveState wrote them, checking the leading and
        // trailing markers with ExpectUInt16.
        BinaryGuard.ExpectUInt16(reader, 18748);
        SetSensorCode(reader.ReadInt16());
        DeviceModel = reader.ReadString();
        SetDeviceName(reader.ReadString());
        BinaryGuard.ReadKeyValuePairs(this.Properties, reader);
        SetPayload(BinaryGuard.ReadByteArray(reader));
        BinaryGuard.ExpectUInt16(reader, 15945);
    }

    public override bool Equals(object obj)
    {
        // Only another DeviceInfo4 can be equal; null or any other IDeviceInfo implementation
        // gives false.
        if (!(obj is DeviceInfo4 other))
            return false;
        return BinaryGuard.BytesEqual(GetRawData(), other.GetRawData()) &&
            (DeviceModel ?? String.Empty) == (other.DeviceModel ?? String.Empty) &&
            (GetDeviceName() ?? String.Empty) == (other.GetDeviceName() ?? String.Empty) &&
            BinaryGuard.KeyValuePairsEqual(this.Properties, other.Properties) &&
            GetSensorCode() == other.GetSensorCode();
    }

    public override int GetHashCode()
    {
        // Uses the same five fields and the same null-to-empty mapping as Equals. The short sensor
        // code is widened to int for the XOR.
        return BinaryGuard.BytesHash(GetRawData()) ^ (DeviceModel ?? String.Empty).GetHashCode() ^
            BinaryGuard.KeyValuePairsHash(this.Properties) ^
            (GetDeviceName() ?? String.Empty).GetHashCode() ^ GetSensorCode();
    }
}
