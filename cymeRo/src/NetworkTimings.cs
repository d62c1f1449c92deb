using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;

/// <summary>
/// Shared timing and binding settings for the network connection.
/// </summary>
internal static class NetworkTimings
{
	public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(2);
	public static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(15);
	public static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(4);
	public static readonly int MaxRetries = 2;

	// The address format is hidden text; host and client only need the same net.tcp address, so TransportSettings' one is used.
	public static string FormatEndPoint(IPEndPoint endpoint)
	{
		return TransportSettings.FormatEndpoint(endpoint);
	}

	public static Binding CreateTcpBinding()
	{
		// Both ends must use the same message encoding, including Deflate compression, or they
		// cannot exchange messages.
		CustomBinding binding = new CustomBinding()
		{
			Elements =
			{
				new BinaryMessageEncodingBindingElement() { CompressionFormat = System.ServiceModel.Channels.CompressionFormat.Deflate },
				new TcpTransportBindingElement()
				{
					TransferMode = System.ServiceModel.TransferMode.Buffered,
					PortSharingEnabled = false
				}
			}
		};
		return binding;
	}
}
