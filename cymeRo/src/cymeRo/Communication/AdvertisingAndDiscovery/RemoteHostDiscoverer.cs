/*
 * Tracks the remote hosts that send HELLO messages over WCF on a set of network adapters, and
 * drops the ones that stop sending them. The constructor creates one HelloService per adapter, all
 * using the same tag as their endpoint address, and starts a periodic expiration timer; lmn seeds
 * the host list and opens the service hosts. Each received HELLO goes to OnHelloReceived, which
 * either adds a new entry stamped with the chronometer time or refreshes an existing one.
 * OnTimerTick removes entries that have not been refreshed within acu.inj. All list access is
 * serialized on syncRoot, while hostsChanged (managed by lmp and lmq) is raised outside the lock,
 * and only when a host is added or expires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using cytaRia;

namespace cymeRo.Communication.AdvertisingAndDiscovery
{
	/// <summary>
	/// Позволяет обнаруживать доступные в локальной сети хосты на основе указанной идентификационной строки.
	/// </summary>
	/// <typeparam name="THostInfo">Тип предоставляемой хостом информации.</typeparam>
	internal sealed partial class RemoteHostDiscoverer<THostInfo> : IDisposable
		where THostInfo : aad, IEquatable<THostInfo>
	{
		private static readonly TraceWriter Log = new TraceWriter(Tag);

		/// <summary>
		/// Source of every timestamp used for last-seen times and expiry checks.
		/// </summary>
		private readonly IChronometer chronometer;

		private readonly object syncRoot = new object();
		/// <summary>
		/// Touched by callers, WCF worker threads and the timer thread, so it is read or written
		/// only under syncRoot.
		/// </summary>
		private readonly List<StoredHostInfo> knownHosts = new List<StoredHostInfo>();
		/// <summary>
		/// Holds one service per adapter, at the same index as in the adapters array.
		/// </summary>
		private readonly HelloService[] helloServices;
		private readonly System.Threading.Timer expirationTimer;
		/// <summary>
		/// Changed without syncRoot, through compare-and-swap in lmp and lmq.
		/// </summary>
		private EventHandler hostsChanged;

		/// <summary>
		/// Инициализирует новый экземпляр <see cref="RemoteHostDiscoverer{THostInfo}"/>.
		/// </summary>
		/// <param name="adapters">Адаптеры, на которых принимаются HELLO-сообщения.</param>
		/// <param name="hostTag">Идентификационная информация для использования в обнаружении.</param>
		/// <param name="chronometer">Хронометр для отсчета времени сообщений.</param>
		public RemoteHostDiscoverer(
			NetworkAdapterInfo[] adapters,
			string hostTag,
			IChronometer chronometer = null)
		{
			Log.Information("RemoteHostDiscoverer()");

			// A null chronometer falls back to Chronometers.Default.
			this.chronometer = chronometer ?? Chronometers.Default;

			this.helloServices = new HelloService[adapters.Length];
			for (int i = 0; i < this.helloServices.Length; i++)
			{
				// Services start closed; nothing is received until lmn opens them.
				this.helloServices[i] = new HelloService(adapters[i], hostTag, this.OnHelloReceived);
			}

			// Ticks begin right away, even before lmn, with acu.ini as both the first delay and
			// the period. An empty list just yields no removals.
			this.expirationTimer = new System.Threading.Timer(this.OnTimerTick, null, acu.ini, acu.ini);

			Log.Information($"RemoteHostDiscoverer() finished successfully");
		}

		/// <summary>
		/// Активирует обнаружение на основе указанных новых адресов.
		/// </summary>
		/// <param name="addresses">Перечень адресов для обнаружения.</param>
		/// <returns>Истина, если хотя бы одна служба приема HELLO-сообщений была успешно открыта,
		/// иначе - ложь.</returns>
		public bool lmn(IEnumerable<THostInfo> addresses)
		{
			Log.Information($"Activate()");

			// Ends up true if at least one adapter opens; a failing adapter does not stop the
			// others from being tried.
			var result = false;

			lock (this.syncRoot)
			{
				// Replaces the previous list. Seeded entries get the current time, so they expire
				// after acu.inj unless a HELLO arrives. No change event is raised here.
				this.knownHosts.Clear();
				if (addresses != null)
					this.knownHosts.AddRange(addresses.Select(this.CreateStoredInfo));

				for (int i = 0; i < this.helloServices.Length; i++)
				{
					// Open aborts any host it already has, so calling lmn again reopens every
					// service.
					if (this.helloServices[i].Open())
						result = true;
				}
			}

			Log.Information($"Activate() finished successfully. Changed status: {result}");

			return result;
		}

		/// <summary>
		/// Освобождает все занятые ресурсы.
		/// </summary>
		public void Dispose()
		{
			Log.Information($"Dispose()");

			lock (this.syncRoot)
			{
				// Teardown order is the timer first, then the service hosts, then the list.
				this.expirationTimer.Dispose();

				for (int i = 0; i < this.helloServices.Length; i++)
				{
					this.helloServices[i].Dispose();
				}

				this.knownHosts.Clear();
			}

			Log.Information($"Dispose() finished successfully");
		}


		#region Public

		/// <summary>
		/// Возвращает значение, указывающее активен ли процесс обнаружения в данный момент.
		/// </summary>
		public bool IsActive
		{
			get
			{
				// True while at least one service host opened successfully and has not been
				// disposed.
				lock (this.syncRoot)
					return this.helloServices.Any(service => service.IsActive);
			}
		}

		/// <summary>
		/// Возвращает перечень на данный момент идентифицированных источников.
		/// </summary>
		/// <returns>Перечень идентифицированных источников.</returns>
		public THostInfo[] lmo()
		{
			lock (this.syncRoot)
				return this.knownHosts.Select(host => host.GetInfo()).ToArray();
		}

		/// <summary>
		/// Lock-free subscribe: combine with the current delegate and store it only if the field is
		/// unchanged, otherwise retry with the newer value.
		/// </summary>
		public void lmp(EventHandler handler) { for (; ; ) { var current = this.hostsChanged; var combined = (EventHandler)Delegate.Combine(current, handler); if (System.Threading.Interlocked.CompareExchange(ref this.hostsChanged, combined, current) == current) break; } }

		/// <summary>
		/// Same retry loop for unsubscribing; removing a handler that is not subscribed leaves the
		/// delegate as it was.
		/// </summary>
		public void lmq(EventHandler handler) { for (; ; ) { var current = this.hostsChanged; var reduced = (EventHandler)Delegate.Remove(current, handler); if (System.Threading.Interlocked.CompareExchange(ref this.hostsChanged, reduced, current) == current) break; } }

		#endregion


		private void OnHelloReceived(THostInfo hostInfo)
		{
			var newHostAdded = false;

			lock (this.syncRoot)
			{
				// Hosts are matched through THostInfo.Equals. A host whose info compares unequal
				// gets a separate entry, and its old entry expires on a later tick.
				var storedAddress = this.knownHosts.FirstOrDefault(b => b.GetInfo().Equals(hostInfo));
				if (storedAddress == null)
				{
					Log.Information("New remote host detected: {0}", hostInfo);

					this.knownHosts.Add(new StoredHostInfo(hostInfo, this.chronometer.Value));

					newHostAdded = true;
				}
				else
				{
					// Refreshing a known host raises no event.
					storedAddress.Update(this.chronometer.Value);
				}
			}

			// The event is raised after syncRoot is released, so handlers never run while the lock
			// is held.
			if (newHostAdded)
				DelegateHelper.RaiseEvent(this, this.hostsChanged);
		}

		private void OnTimerTick(object state)
		{
			bool eventShouldBeRaised = false;
			lock (this.syncRoot)
			{
				// For example, if the chronometer reads 30 s and acu.inj were 10 s, checkTime is
				// 20 s. A host last seen at 19 s is removed, one seen at 21 s is kept.
				var checkTime = this.chronometer.Value - acu.inj;

				for (int i = 0; i < this.knownHosts.Count; i++)
				{
					if (this.knownHosts[i].GetLastSeenTime() < checkTime)
					{
						Log.Information($"Remote host stopped sending HELLO messages: {this.knownHosts[i].GetInfo()}");

						this.knownHosts.RemoveAt(i);
						// Stepping back keeps the element that shifted into index i from being
						// skipped.
						i--;

						// However many hosts expire in one tick, one event is raised for all of
						// them.
						eventShouldBeRaised = true;
					}
				}
			}

			if (eventShouldBeRaised)
				DelegateHelper.RaiseEvent(this, this.hostsChanged);
		}

		private StoredHostInfo CreateStoredInfo(THostInfo hostInfo) => new StoredHostInfo(hostInfo, this.chronometer.Value);


		#region Nested

		/// <summary>
		/// Single instance mode fits the existing object passed to ServiceHost. Multiple
		/// concurrency lets Hello calls run in parallel, which is why OnHelloReceived locks. Calls
		/// do not go through a synchronization context.
		/// </summary>
		[ServiceBehavior(
			InstanceContextMode = InstanceContextMode.Single,
			ConcurrencyMode = ConcurrencyMode.Multiple,
			UseSynchronizationContext = false)]
		private sealed class HelloService : IHelloService<THostInfo>, IDisposable
		{
			private readonly TraceWriter trace;
			private readonly NetworkAdapterInfo boundInterface;
			private readonly string serviceUri;
			private readonly Action<THostInfo> onHelloReceived;

			private readonly object syncRoot = new object();
			/// <summary>
			/// Null when never opened, disposed, or when the last Open failed; IsActive reads this.
			/// </summary>
			private ServiceHost serviceHost;

			public HelloService(
				NetworkAdapterInfo boundInterface,
				string serviceUri,
				Action<THostInfo> onHelloReceived)
			{
				this.trace = new TraceWriter($"{Tag}-HelloService-{boundInterface}");
				this.boundInterface = boundInterface;
				this.serviceUri = serviceUri;
				this.onHelloReceived = onHelloReceived;
			}

			public bool Open()
			{
				this.trace.Information($"Activate()");

				if (this.serviceHost != null)
					this.serviceHost.Abort();

				// The endpoint address is the tag string, so discoverers built with different tags
				// listen at different addresses.
				this.serviceHost = new ServiceHost(this);
				var binding = acu.ink(this.boundInterface);
				var helloSvcPath = this.serviceUri;
				this.serviceHost.AddServiceEndpoint(typeof(IHelloService<THostInfo>), binding, helloSvcPath);

				try
				{
					this.serviceHost.Open();
				}
				catch (Exception exception)
				{
					// The exception is logged, not rethrown, and dropping the host makes IsActive
					// false for this adapter.
					this.serviceHost = null;
					this.trace.Error(exception);

					return false;
				}

				this.trace.Information($"Open() finished successfully");

				return true;
			}

			public void Dispose()
			{
				this.trace.Information($"Dispose()");

				if (this.serviceHost != null)
				{
					this.serviceHost.Abort();
					// Cleared so that IsActive reports false and a later Open starts fresh.
					this.serviceHost = null;
				}

				this.trace.Information($"Dispose() finished successfully");
			}

			public bool IsActive => this.serviceHost != null;

			void IHelloService<THostInfo>.Hello(THostInfo hostInfo)
			{
				this.trace.Information($"Dispose(hostInfo: {hostInfo})");
				// Runs on a WCF thread, possibly alongside other adapters' calls and the timer.
				this.onHelloReceived(hostInfo);
			}
		}

		private sealed class StoredHostInfo
		{
			private readonly THostInfo storedInfo;

			private TimeSpan lastSeenTime;

			public StoredHostInfo(THostInfo storedInfo, TimeSpan time) { this.storedInfo = storedInfo; this.lastSeenTime = time; }

			public THostInfo GetInfo() => this.storedInfo;

			public TimeSpan GetLastSeenTime() => this.lastSeenTime;

			/// <summary>
			/// Older timestamps are ignored, so the last-seen time never moves backwards.
			/// </summary>
			public void Update(TimeSpan time) { if (this.lastSeenTime < time) { this.lastSeenTime = time; } }
		}

		#endregion
	}
}
