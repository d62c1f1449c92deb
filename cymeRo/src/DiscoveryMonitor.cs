/*
 * Tracks peers that announce themselves over UDP on a set of network adapters, keeping each peer
 * with the time it was last heard from and dropping it once it goes quiet for longer than the
 * announce timeout. Each adapter gets its own listener that hosts a WCF service, and every
 * listener's Hello calls go into one callback that adds or refreshes an entry under a shared lock.
 * A periodic timer removes stale entries. Update seeds the list and opens the listeners, so no
 * Hello arrives before it runs. Change handlers fire outside the lock when a peer is added or
 * expires.
 */
using cytaRia;
using cymeRo.Communication.AdvertisingAndDiscovery;
using cymeRo.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.Threading;

sealed class DiscoveryMonitor<T> : IDisposable where T : INetworkIdentity, IEquatable<T>
{
    private static readonly TraceWriter Log = new TraceWriter("zalleLix.Recorder.Communication.AdvertisingAndDiscovery.HelloListener`1");
    private readonly object _sync = new object();
    private readonly IChronometer _chronometer;
    /// <summary>
    /// Guarded by _sync because WCF worker threads, the timer thread and public callers all read or
    /// change it.
    /// </summary>
    private readonly List<SeenEntry> _servicesAndExpiration = new List<SeenEntry>();
    private readonly AdapterListener[] _hostMonitors;
    private readonly System.Threading.Timer _expiredHostsCleaningTimer;

    private EventHandler _updateEvent;

    public DiscoveryMonitor(NetworkAdapterInfo[] networkAdapters, string serviceUrlLocalPath, IChronometer chronometer = null)
    {
        Log.Information("Begin");

        _chronometer = chronometer ?? Chronometers.Default;

        // We use our own listener instances that each listen only the single adapter.
        _hostMonitors = new AdapterListener[networkAdapters.Length];
        for (int k = 0; k < _hostMonitors.Length; k++)
        {
            _hostMonitors[k] = new AdapterListener(networkAdapters[k], serviceUrlLocalPath, this.HandleHostMonitorLocalHello);
        }

        // First tick comes one send interval after construction and then every interval, so a
        // silent peer is removed up to one interval after its timeout passes.
        _expiredHostsCleaningTimer = new System.Threading.Timer(this.HandleExpiredHostCleaningTimerTimeout, null, UdpSettings.SendInterval, UdpSettings.SendInterval);

        Log.Information("End");
    }

    public bool Update(IEnumerable<T> networkAdapters)
    {
        Log.Information("Begin");
        var activated = false;

        lock (_sync)
        {
            // The list is replaced wholesale, and no change event is raised for it. Each seeded
            // peer counts as seen now, so it survives at least one announce timeout even if it
            // never says Hello.
            _servicesAndExpiration.Clear();
            if (networkAdapters != null)
            {
                _servicesAndExpiration.AddRange(networkAdapters.Select(e => new SeenEntry(e, _chronometer.Value)));
            }

            for (int k = 0; k < _hostMonitors.Length; k++)
            {
                // Start aborts and reopens a running host, so calling Update again restarts every
                // listener. The result is true if any single adapter opened.
                if (_hostMonitors[k].Start())
                {
                    activated = true;  // If at least one is activated, then we're good
                }
            }
        }

        Log.Information($"End (activated: {activated})");
        return activated;
    }

    public void Dispose()
    {
        Log.Information("Begin");

        lock (_sync)
        {
            _expiredHostsCleaningTimer.Dispose();
            for (int k = 0; k < _hostMonitors.Length; k++)
            {
                _hostMonitors[k].Dispose();
            }
            // Cleared last, so a timer callback already waiting on the lock finds nothing to
            // expire.
            _servicesAndExpiration.Clear();
        }
        Log.Information("End");
    }

    public bool IsActive
    {
        get { lock (_sync) { return _hostMonitors.Any(e => e.IsActive); } }
    }

    public T[] GetPeers()
    {
        lock (_sync) { return _servicesAndExpiration.Select(e => e.GetPeer()).ToArray(); }
    }

    /// <summary>Adds a handler that is called when the list returned by <see cref="GetPeers" /> has changed.</summary>
    public void AddChangedHandler(EventHandler e)
    {
        EventHandler snapshot, newValue;
        do
        {
            // Lock-free add: combine with a snapshot and publish only if no other thread changed
            // the field meanwhile; otherwise retry with a fresh snapshot.
            snapshot = _updateEvent;
            newValue = (EventHandler)Delegate.Combine(snapshot, e);
        }
        while (snapshot != Interlocked.CompareExchange(ref _updateEvent, newValue, snapshot));
    }

    /// <summary>Removes a handler added by <see cref="AddChangedHandler" />.</summary>
    public void RemoveChangedHandler(EventHandler e)
    {
        EventHandler snapshot, newValue;
        do
        {
            snapshot = _updateEvent;
            newValue = (EventHandler)Delegate.Remove(snapshot, e);
        }
        while (snapshot != Interlocked.CompareExchange(ref _updateEvent, newValue, snapshot));
    }


    private void HandleHostMonitorLocalHello(T host)
    {
        bool updated = false;
        lock (_sync)
        {
            // Linear scan using T's equality, so two announcements that compare equal share one
            // entry.
            var serviceAndExpiration = _servicesAndExpiration.FirstOrDefault(e => e.GetPeer().Equals(host));
            if (serviceAndExpiration == null)
            {
                Log.Information("New host", host);

                serviceAndExpiration = new SeenEntry(host, _chronometer.Value);
                _servicesAndExpiration.Add(serviceAndExpiration);

                updated = true;
            }
            else
            {
                // A refresh changes no membership, so no event is raised.
                serviceAndExpiration.Touch(_chronometer.Value);
            }
        }

        if (updated)
        {
            // Raised after leaving the lock so handlers run without holding the list lock.
            DelegateHelper.RaiseEvent(this, _updateEvent);
        }
    }

    private void HandleExpiredHostCleaningTimerTimeout(object state)
    {
        int k;
        bool updated = false;

        lock (_sync)
        {
            // Example: at now = 100 s with a 30 s timeout the barrier is 70 s, so an entry last
            // seen at 65 s is removed and one seen at 75 s is kept.
            var expirationBarrier = _chronometer.Value - UdpSettings.AnnounceTimeout;

            for (k = 0; k < _servicesAndExpiration.Count; k++)
            {
                if (_servicesAndExpiration[k].GetLastSeen() < expirationBarrier)
                {
                    Log.Information($"Expired host - Service:{_servicesAndExpiration[k].GetPeer()}");

                    _servicesAndExpiration.RemoveAt(k);
                    // Steps back so the element that shifted into index k is checked too.
                    k--;
                    updated = true;
                }
            }
        }

        if (updated)
        {
            DelegateHelper.RaiseEvent(this, _updateEvent);
        }
    }


    /// <summary>
    /// One instance serves all calls concurrently on WCF threads with no synchronization context,
    /// so Hello relies on the outer monitor's lock.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    private sealed class AdapterListener : IHelloService<T>, IDisposable
    {
        private readonly object _sync = new object();
        private readonly TraceWriter _log;
        private readonly NetworkAdapterInfo _serverAdapter;
        private readonly string _serverAddress;
        private readonly Action<T> _updateCallback;
        private ServiceHost _host;

        public AdapterListener(NetworkAdapterInfo serverAdapter, string serverAddress, Action<T> updateCallback)
        {
            _log = new TraceWriter(string.Format("{0}<{1}|{2}>", "zalleLix.Recorder.Communication.AdvertisingAndDiscovery.HelloListener`1", nameof(T), serverAdapter));

            _serverAdapter = serverAdapter;
            _serverAddress = serverAddress;
            _updateCallback = updateCallback;
        }

        public bool Start()
        {
            _log.Information("Begin");

            // The old host is aborted before it is replaced, so a restart does not leave the
            // previous endpoint open.
            if (_host != null)
            {
                _host.Abort();
            }
            _host = new ServiceHost(this);
            Binding binding = UdpSettings.CreateUdpBinding(_serverAdapter);
            Uri uri = UdpSettings.GetAddress(_serverAddress);
            _host.AddServiceEndpoint(typeof(IHelloService<T>), binding, uri);

            try
            {
                _host.Open();
            }
            catch (Exception ex)
            {
                // A null host is what IsActive reads as inactive after a failed open.
                _host = null;
                _log.Error(ex);

                return false;
            }

            _log.Information("End");
            return true;
        }

        public void Dispose()
        {
            _log.Information("Begin");
            if (_host != null)
            {
                _host.Abort();
                _host = null;
            }
            _log.Information("End");
        }

        public bool IsActive
        {
            get { return _host != null; }
        }

        void IHelloService<T>.Hello(T value)
        {
            _log.Information(string.Format("Received Hello from {0}", value));
            // Forwards to the owning monitor's HandleHostMonitorLocalHello on the calling WCF
            // thread.
            _updateCallback(value);
        }
    }

    private sealed class SeenEntry
    {
        private readonly T _service;
        /// <summary>
        /// Holds the last time the peer was seen, which the timer compares against its barrier.
        /// </summary>
        private TimeSpan _expiration;

        public SeenEntry(T service, TimeSpan now)
        {
            _service = service;
            _expiration = now;
        }

        public T GetPeer() { return _service; }
        public TimeSpan GetLastSeen() { return _expiration; }

        public void Touch(TimeSpan now)
        {
            // Only moves forward, so a stale or out-of-order reading never makes the entry look
            // older.
            if (_expiration < now)
            {
                _expiration = now;
            }
        }
    }
}
