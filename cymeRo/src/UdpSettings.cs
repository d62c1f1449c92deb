using cymeRo.Communication;
using System;
using System.ServiceModel.Channels;

internal static class UdpSettings
{
	/// <summary>
	/// Timing settings for UDP messages.
	/// </summary>
	public static readonly TimeSpan SendInterval = TimeSpan.FromSeconds(0.5);
	public static readonly TimeSpan AnnounceTimeout = TimeSpan.FromSeconds(3);

	// The hellos' address: the name the factories give it under the framework's multicast discovery address (a full
	// address is taken as it is), so announcer and listener meet; the program's own base address is lost.
	public static Uri GetAddress(string localPath)
	{
		return new Uri(System.ServiceModel.Discovery.UdpDiscoveryEndpoint.DefaultIPv4MulticastAddress, localPath);
	}

	public static Binding CreateUdpBinding(NetworkAdapterInfo netInterface)
	{
		System.ServiceModel.UdpBinding binding = new System.ServiceModel.UdpBinding() { TextEncoding = System.Text.Encoding.UTF8 } ;
		// Sends multicast traffic through the chosen adapter rather than one picked by the system.
		binding.MulticastInterfaceId = netInterface.Id;
		return binding;
	}
}
