/*
 * Creates the two ends of slave-node discovery. lom builds a wd<SlaveInfo> announcing this host on
 * one adapter, and lon builds a RemoteHostDiscoverer<SlaveInfo> over several adapters; both use
 * SlaveHelloTag.
 */
using System;

namespace cymeRo.Communication.Distributed
{
	internal static class Hello
	{
		/// <summary>
		/// Тег объектов HELLO-протокола, предназначенных для обнаружения slave-узлов.
		/// </summary>
		private static readonly string SlaveHelloTag = "!DevDepthRecHello74A1208E-76BE-4742-A055-AB772A191B30!";

		/// <summary>
		/// Each call gives the announced slave a new Guid. Its endpoint is the adapter's IP address
		/// with the given port.
		/// </summary>
		public static wd<SlaveInfo> lom(NetworkAdapterInfo targetAdapter, int port, Version currentAppVersion, cymeRo.Base.VideoSource.VideoMode videoMode) { var hostInfo = new SlaveInfo(Guid.NewGuid(), vw.LocalHostName, new System.Net.IPEndPoint(targetAdapter.IPAddress, port), currentAppVersion, videoMode); var broadcaster = new wd<SlaveInfo>(targetAdapter, SlaveHelloTag, hostInfo); return broadcaster; }

		/// <summary>
		/// The chronometer is passed through; null falls back to the discoverer's default.
		/// </summary>
		public static cymeRo.Communication.AdvertisingAndDiscovery.RemoteHostDiscoverer<SlaveInfo> lon(NetworkAdapterInfo[] adaptersInfo, cytaRia.IChronometer chronometer) { var listener = new cymeRo.Communication.AdvertisingAndDiscovery.RemoteHostDiscoverer<SlaveInfo>(adaptersInfo, SlaveHelloTag, chronometer); return listener; }
	}
}
