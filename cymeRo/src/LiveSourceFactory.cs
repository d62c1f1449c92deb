/*
 * Builds a discovery client that announces a live recording source and a monitor that listens for
 * such sources, both using the same discovery message. Every announcement carries FormatVersion,
 * which IsCurrentVersion compares against a remote version.
 */
using System;
using System.Net;
using cytaRia;
using cymeRo.Communication;
using cymeRo.Communication.Realtime;

internal static class LiveSourceFactory
{
	/// <summary>
	/// A two-part Version leaves build and revision undefined, so a remote 1.7.0 does not count as
	/// equal.
	/// </summary>
	internal static readonly Version FormatVersion = new Version( 1, 7);
	private static readonly string DiscoveryMessage = EncryptedResourceLoader.GetString(382335486);

	public static DiscoveryClient<LiveSourceInfo> CreateLiveSource(
		Guid recordingGuid, NetworkAdapterInfo nic, int bulkPort, int beginFrame, int endFrame, int selectedCount, bool isPrimary, int pairing, Guid? pairedLink, int? mandatoryFoundDeviceMask)
	{
		var discoveryClient = new LiveSourceInfo(
			recordingGuid, PortFinder.LocalHostName, new IPEndPoint(nic.IPAddress, bulkPort),
			beginFrame, endFrame, selectedCount, isPrimary, pairing, pairedLink, mandatoryFoundDeviceMask, FormatVersion);
		return new DiscoveryClient<LiveSourceInfo>(nic, DiscoveryMessage, discoveryClient);
	}

	public static DiscoveryMonitor<LiveSourceInfo> CreateLiveSourceList(NetworkAdapterInfo[] nics, IChronometer chronometer)
	{
		return new DiscoveryMonitor<LiveSourceInfo>(nics, DiscoveryMessage, chronometer);
	}

	public static bool IsCurrentVersion(Version remoteProtocolVersion)
	{
		return remoteProtocolVersion == FormatVersion;
	}
}
