/*
 * Shared WCF net.tcp settings: a 256 KiB buffer size, a connect timeout, a poll interval, an
 * endpoint formatter and a binding factory. The binding layers uncompressed binary encoding over
 * buffered TCP with port sharing off. Every size limit is twice BufferSize (524288 bytes).
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;

internal static class TransportSettings
{
    public static readonly int BufferSize = 262144;
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(4.0);
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(0.5);
    public static string FormatEndpoint(IPEndPoint endpoint)
    {
        return String.Format("net.tcp://{0}", endpoint);
    }
    public static Binding CreateBinding()
    {
        var binding = new CustomBinding();

        var encoding = new BinaryMessageEncodingBindingElement()
        {
            CompressionFormat = CompressionFormat.None,
            MaxSessionSize = BufferSize * 2
        };
        var transport = new TcpTransportBindingElement()
        {
            TransferMode = TransferMode.Buffered,
            PortSharingEnabled = false,
            MaxBufferSize = BufferSize * 2,
            MaxReceivedMessageSize = BufferSize * 2
        };

        // WCF needs the transport element last in a custom binding, so the encoding element is
        // added first.
        binding.Elements.Add(encoding);
        binding.Elements.Add(transport);

        return binding;
    }

}
