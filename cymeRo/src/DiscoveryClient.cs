/*
 * Periodically announces a hello message over a UDP channel bound to one network adapter and
 * address. TryConnect builds a WCF channel, sends the first hello at once and, on success, starts
 * a timer that resends it every UdpSettings.SendInterval. Dispose stops the timer and aborts the
 * channel. Channel and timer access goes through syncRoot, so a timer tick, a reconnect and a stop
 * cannot run at the same time. A failed periodic send is logged and raised to the faulted
 * handlers, which are added and removed without that lock.
 */
using System;
using System.Threading;

internal sealed class DiscoveryClient<THello> : IDisposable where THello : INetworkIdentity
{
    private readonly cytaRia.TraceWriter trace;

    private readonly cymeRo.Communication.NetworkAdapterInfo adapter;

    private readonly string address;

    private readonly THello helloMessage;

    private cymeRo.Communication.AdvertisingAndDiscovery.IHelloService<THello> helloService;

    /// <summary>
    /// Set only after the first hello succeeds; together with helloService it decides IsActive.
    /// </summary>
    private Timer helloTimer;

    private readonly object syncRoot = new object();

    /// <summary>
    /// Handler chain replaced atomically by the compare-exchange loops below rather than under
    /// syncRoot.
    /// </summary>
    private EventHandler<ExceptionEventArgs> faulted;

    public DiscoveryClient(cymeRo.Communication.NetworkAdapterInfo adapter, string address, THello helloMessage)
    {
        trace = new cytaRia.TraceWriter(string.Format("{0}<{1}>{{Adapter='{2}', Address='{3}', AdvertisingId={4}}}", new object[]
        {
            "helloManager",
            typeof(THello).Name,
            adapter,
            address,
            helloMessage
        }));
        this.adapter = adapter;
        this.address = address;
        this.helloMessage = helloMessage;
    }

    /// <summary>
    /// Returns false when creating the channel or sending the first hello throws: the partly built
    /// channel is aborted, helloService is cleared and no timer starts. Calling it while already
    /// connected first tears down the previous channel and timer.
    /// </summary>
    public bool TryConnect()
    {
        trace.Information("Start");
        object lockObject = syncRoot;
        bool lockTaken = false;
        bool result;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            if (helloService != null)
            {
                // Dispose takes syncRoot again on the same thread, which Monitor permits because
                // it is reentrant. As a side effect, Stop and Stopped trace lines appear inside a
                // Start.
                Dispose();
            }
            global::System.ServiceModel.ChannelFactory<cymeRo.Communication.AdvertisingAndDiscovery.IHelloService<THello>> channelFactory = new global::System.ServiceModel.ChannelFactory<cymeRo.Communication.AdvertisingAndDiscovery.IHelloService<THello>>(UdpSettings.CreateUdpBinding(adapter), new global::System.ServiceModel.EndpointAddress(UdpSettings.GetAddress(address)));
            try
            {
                helloService = channelFactory.CreateChannel();
                helloService.Hello(helloMessage);
            }
            catch (Exception ex)
            {
                if (helloService != null)
                {
                    ((global::System.ServiceModel.IClientChannel)helloService).Abort();
                    helloService = null;
                }
                trace.Error(ex, null);
                result = false;
                return result;
            }
            // The first tick fires one interval after the hello sent above, not immediately.
            helloTimer = new Timer(new TimerCallback(SendHello), null, UdpSettings.SendInterval, UdpSettings.SendInterval);
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
        trace.Information("Success");
        result = true;
        return result;
    }

    public void Dispose()
    {
        trace.Information("Stop");
        object lockObject = syncRoot;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            if (helloTimer != null)
            {
                helloTimer.Dispose();
                helloTimer = null;
            }
            if (helloService != null)
            {
                ((global::System.ServiceModel.IClientChannel)helloService).Abort();
                helloService = null;
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
        trace.Information("Stopped");
    }

    public Guid GetAdvertisingId()
    {
        return helloMessage.AdvertisingId;
    }

    public THello GetHelloMessage()
    {
        return helloMessage;
    }

    /// <summary>
    /// True only between a successful TryConnect and the next Dispose or failed reconnect.
    /// </summary>
    public bool IsActive
    {
        get
        {
            object lockObject = syncRoot;
            bool lockTaken = false;
            bool result;
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                result = (helloService != null && helloTimer != null);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
            return result;
        }
    }

    public void AddFaultedHandler(EventHandler<ExceptionEventArgs> value)
    {
        EventHandler<ExceptionEventArgs> eventHandler = this.faulted;
        EventHandler<ExceptionEventArgs> eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            // Retries until no other thread replaced faulted between the read and the swap, so
            // concurrent additions are not lost.
            EventHandler<ExceptionEventArgs> value2 = (EventHandler<ExceptionEventArgs>)Delegate.Combine(eventHandler2, value);
            eventHandler = Interlocked.CompareExchange<EventHandler<ExceptionEventArgs>>(ref this.faulted, value2, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    public void RemoveFaultedHandler(EventHandler<ExceptionEventArgs> value)
    {
        EventHandler<ExceptionEventArgs> eventHandler = this.faulted;
        EventHandler<ExceptionEventArgs> eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            // Same retry scheme as adding, so a removal racing with an addition keeps both
            // changes.
            EventHandler<ExceptionEventArgs> value2 = (EventHandler<ExceptionEventArgs>)Delegate.Remove(eventHandler2, value);
            eventHandler = Interlocked.CompareExchange<EventHandler<ExceptionEventArgs>>(ref this.faulted, value2, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    /// <summary>
    /// Timer callback. Any exception from the send is logged and passed to the faulted handlers.
    /// The timer is left running, so later ticks try again.
    /// </summary>
    private void SendHello(object state)
    {
        try
        {
            object lockObject = syncRoot;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                helloService.Hello(helloMessage);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }
        catch (Exception ex)
        {
            trace.Error(ex, null);
            cytaRia.DelegateHelper.RaiseEvent<ExceptionEventArgs>(this, faulted, new ExceptionEventArgs(ex));
        }
    }
}
