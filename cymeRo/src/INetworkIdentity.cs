/*
 * Identifies a network node by its advertising GUID, host name, IP address and service endpoint.
 */
using System;
using System.Net;

internal interface INetworkIdentity
{
    Guid AdvertisingId { get; }
    string HostName { get; }
    IPAddress IPAddress { get; }
    IPEndPoint ServiceEndPoint { get; }
}
