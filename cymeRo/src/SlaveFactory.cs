/*
 * Builds the two discovery endpoints for SlaveInfo messages, both using the same message name so
 * they pair up: a client carrying this host's description on one adapter, and a monitor over
 * several adapters driven by the given chronometer.
 */
using System;
using System.Net;
using cytaRia;
using cymeRo.Base.VideoSource;
using cymeRo.Communication;
using cymeRo.Communication.Distributed;

static class SlaveFactory
{
	static readonly string messageName = nameof(SlaveInfo);
	public static DiscoveryClient<SlaveInfo> CreateSlaveInfo(NetworkAdapterInfo adapter, int port, Version version, VideoMode videoMode, bool enabled)
	{
		// Each call creates a new Guid, so every client built here has its own identity, with its
		// endpoint at the adapter's address and the given port.
		SlaveInfo info = new SlaveInfo(Guid.NewGuid(), PortFinder.LocalHostName, new IPEndPoint(adapter.IPAddress, port), version, videoMode, enabled);
		return new DiscoveryClient<SlaveInfo>(adapter, messageName, info);
	}
	public static DiscoveryMonitor<SlaveInfo> CreateSlaveCollection(NetworkAdapterInfo[] adapters, IChronometer chronometer)
	{
		return new DiscoveryMonitor<SlaveInfo>(adapters, messageName, chronometer);
	}
}
