/*
 * Keeps a list of connected slave compounds, each built from a SlaveInfo and sharing the manager's
 * single chronometer. Connect first drops any existing connections, then connects the given slaves
 * in order under a lock. If one fails or anything throws, every slave connected so far is disposed
 * and the error is rethrown. Disconnect, which Dispose also calls, disposes and clears the list.
 * Change handlers are raised outside the lock and are added or removed by compare-and-swap rather
 * than locking.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using cytaRia;
using cymeRo.Communication.Distributed;

namespace cymeRo.Recorder.Managers
{
    internal sealed partial class SlavesManager : IDisposable
    {
        public SlavesManager() { }

        public void Connect(IEnumerable<SlaveInfo> slaves)
        {
            // Dropping earlier connections first means the list ends up holding only the slaves
            // from this call.
            this.Disconnect();
            
            try
            {
                lock (m_synchConnectedSlaves)
                {
                    foreach (SlaveInfo slaveInfo in slaves)
                    {
                        SlaveCompoundBase slaveCompoundBase = new SlaveCompoundBase(slaveInfo, this.GetChronometer());
                        // The failed compound is disposed here because it never joins the list
                        // that Disconnect cleans up.
                        if (!slaveCompoundBase.Connect())
                        {
                            slaveCompoundBase.Dispose();
                            throw new ApplicationException(GetConnectionFailedMessage() + slaveInfo.HostName);
                        }

                        m_connectedSlaves.Add(slaveCompoundBase);
                    }
                }
            }
            catch
            {
                // Rolls back partial success: with slaves A and B where B fails, A is disposed
                // here. If none had connected, Disconnect returns early and raises no event.
                this.Disconnect();
                throw;
            }
            // Raised even when slaves is empty, and only after the lock is released.
            DelegateHelper.RaiseEvent(this, m_connectedSlavesChanged);
        }

        public void Disconnect()
        {
            lock (m_synchConnectedSlaves)
            {
                if (m_connectedSlaves.Count == 0)
                {
                    return;
                }
                foreach (SlaveCompoundBase slaveCompoundBase in m_connectedSlaves)
                {
                    slaveCompoundBase.Dispose();
                }
                m_connectedSlaves.Clear();
            }
            DelegateHelper.RaiseEvent(this, m_connectedSlavesChanged);
        }
        public void Dispose()
        {
            this.Disconnect();
        }

        public IChronometer GetChronometer()
        {
            return m_chronometer;
        }

        public IReadOnlyList<SlaveCompoundBase> ConnectedSlaves
        {
            get
            {
                lock (m_synchConnectedSlaves)
                {
                    // Callers get a copy, so later Connect or Disconnect calls do not change a
                    // list they already hold.
                    return m_connectedSlaves.ToArray();
                }
            }
        }

        public void AddConnectedSlavesChangedHandler(EventHandler handler)
        {
            EventHandler oldHandler;
            EventHandler newHandler;
            // Retries whenever another thread replaced the delegate between the read and the swap,
            // so no concurrent add or remove is lost.
            do
            {
                oldHandler = m_connectedSlavesChanged;
                newHandler = (EventHandler)Delegate.Combine(oldHandler, handler);
            }
            while (Interlocked.CompareExchange(ref m_connectedSlavesChanged, newHandler, oldHandler) != oldHandler);
        }

        public void RemoveConnectedSlavesChangedHandler(EventHandler handler)
        {
            EventHandler oldHandler;
            EventHandler newHandler;
            do
            {
                oldHandler = m_connectedSlavesChanged;
                newHandler = (EventHandler)Delegate.Remove(oldHandler, handler);
            }
            while (Interlocked.CompareExchange(ref m_connectedSlavesChanged, newHandler, oldHandler) != oldHandler);
        }

        private EventHandler m_connectedSlavesChanged;
        private readonly object m_synchConnectedSlaves = new object();
        private readonly List<SlaveCompoundBase> m_connectedSlaves = new List<SlaveCompoundBase>();
        /// <summary>
        /// Started when the manager is built, and every compound receives this same instance.
        /// </summary>
        private readonly IChronometer m_chronometer = Chronometers.FromNow();
    }
}
