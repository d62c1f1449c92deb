using System;
using System.Net;
using cytaRia;
using cymeRo.Communication.AdvertisingAndDiscovery;

namespace cymeRo.Communication.Realtime
{
	/// <summary>
	/// Предоставляет функциональность для работы с протоколом Hello.
	/// </summary>
	internal static class LiveHello
	{
		/// <summary>
		/// Версия протокола.
		/// </summary>
		internal static readonly Version lpt = new Version(1, 4);

		/// <summary>
		/// Текст тега объектов HELLO-протокола, с помощью которого происходит поиск host-узлов.
		/// </summary>
		private static readonly string LiveHelloTag = "!DevDepthRecLivestremHello9E358F65-356B-4C17-9B43-F59C0A2FD1DD!";

		/// <summary>
		/// Создает новый объект <see cref="wd{LiveSourceInfo}"/>, по указанным параметрам.
		/// </summary>
		/// <param name="sourceId">Идентификатор внутренней реализации формирователя видеопотока.</param>
		/// <param name="targetAdapter">Интерфейс, с которого происходит широковещательная рассылка.</param>
		/// <param name="port">Порт, на который server будет отвечать.</param>
		/// <param name="streamWidth">Ширина потока.</param>
		/// <param name="streamHeight">Высота потока.</param>
		/// <param name="frameCounterBitsLength">Количество бит, зарезервированных под счетчик кадров.</param>
		/// <param name="targetFramesPerSecond">Требуемое количество кадров в секунду.</param>
		/// <param name="requiredHostSessionGuid">Требуемый идентификатор сессии. Если задано, то только клиент
		/// с такой сессией сможет подключиться к данному серверу.</param>
		/// <param name="controlGateListenPort">Порт на котором работает командный шлюз.</param>
		/// <returns>Новый объект <see cref="wd{LiveSourceInfo}"/>, созданный по указанным параметрам.</returns>
		public static wd<LiveSourceInfo> lpv(
			Guid sourceId,
			NetworkAdapterInfo targetAdapter,
			int port,
			int streamWidth,
			int streamHeight,
			int frameCounterBitsLength,
			int targetFramesPerSecond,
			Guid? requiredHostSessionGuid,
			int? controlGateListenPort)
		{
			// The control endpoint uses the IP of the adapter being broadcast on, so each adapter
			// advertises an address reachable on its own network.
			var hostInfo = new LiveSourceInfo(
				sourceId: sourceId,
				hostName: vw.LocalHostName,
				controlEndPointAddress: new IPEndPoint(targetAdapter.IPAddress, port),
				streamWidth: streamWidth,
				streamHeight: streamHeight,
				frameCounterBitsLength: frameCounterBitsLength,
				targetFramesPerSecond: targetFramesPerSecond,
				requiredHostSessionGuid: requiredHostSessionGuid,
				controlGateListenPort: controlGateListenPort,
				appVersion: LiveHello.lpt);
			// Keyed by LiveHelloTag, so only discoverers made by lpw receive this announcement.
			var broadcaster = new wd<LiveSourceInfo>(targetAdapter, LiveHelloTag, hostInfo);
			return broadcaster;
		}

		/// <summary>
		/// Создает новый объект <see cref="RemoteHostDiscoverer{LiveSourceInfo}"/> для опроса наличия активных host-узлов.
		/// </summary>
		/// <param name="adaptersInfo">Перечень адаптеров, с которых происходит опрос информации о наличии в сети host-узлов.</param>
		/// <param name="chronometer">Хронометр для обозначения тайм-аутов, если не задан выбирается последний доступный.</param>
		/// <returns>Созданный объект <see cref="RemoteHostDiscoverer{LiveSourceInfo}"/>.</returns>
		public static RemoteHostDiscoverer<LiveSourceInfo> lpw(
			NetworkAdapterInfo[] adaptersInfo,
			IChronometer chronometer)
		{
			// A null chronometer is passed through and replaced by Chronometers.Default in the
			// constructor.
			var listener = new RemoteHostDiscoverer<LiveSourceInfo>(adaptersInfo, LiveHelloTag, chronometer);
			return listener;
		}

		/// <summary>
		/// Exact equality: 1.4 and 1.4.0 are different Version values, so a peer reporting extra
		/// components is rejected.
		/// </summary>
		public static bool lpx(Version version) { var result = version == LiveHello.lpt; return result; }
	}
}
