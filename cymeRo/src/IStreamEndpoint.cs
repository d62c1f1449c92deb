/*
 * Pairs an IP endpoint with a stream that can be restarted.
 */
using System.IO;
using System.Net;

internal interface IStreamEndpoint
{
    IPEndPoint EndPoint { get; }
    Stream Stream { get; }
    void Restart();
}
