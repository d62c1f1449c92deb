/*
 * Describes a device through vendor and product IDs, model, serial number, firmware and key-value
 * properties, and wires up its frame sink, connection event handlers and timed data reader.
 */
using System;
using System.Collections.Generic;

internal interface IDeviceInfo2
{
    int GetVendorId();
    int GetProductId();
    string DeviceModel { get; }
    string GetSerialNumber();
    IEnumerable<KeyValuePair<string, string>> DeviceProperties { get; }
    string GetFirmwareVersion();
    IFrameSink GetFrameSink();
    void SetFrameSink(IFrameSink frameSink);
    void AddConnectionHandler(EventHandler handler);
    void RemoveConnectionHandler(EventHandler handler);
    void SetDataReader(ITimedDataReader reader);
}
