/*
 * Keeps the current set of started connections to slave hosts, and all of them share one
 * chronometer created with the manager. Connect replaces the whole set. If any host fails to
 * start, it tears everything down and rethrows, so the set ends up either complete or empty. A
 * lock guards the list, and the change event is raised outside it.
 */
using cytaRia;
using cymeRo.Communication.Distributed;
using System;
using System.Collections.Generic;

internal sealed class SlaveConnectionManager : IDisposable
{
   private readonly object m_Lock = new object();
   private readonly List<SlaveConnection> m_Slaves = new List<SlaveConnection>();
   /// <summary>
   /// Started when the manager is constructed and handed to every connection, giving them a common
   /// time base.
   /// </summary>
   private readonly IChronometer m_Chronometer = Chronometers.FromNow();

   private event EventHandler SlavesChanged;

   public void Connect(IEnumerable<SlaveInfo> slaves)
   {
      // This raises the change event if slaves existed, so one Connect call can notify twice.
      DisconnectAll();
      try
      {
         lock (m_Lock)
         {
            foreach (SlaveInfo slave in slaves)
            {
               SlaveConnection connection = new SlaveConnection(slave, GetChronometer());
               if (!connection.Start())
               {
                  // Disposed here because it was never added to the list that DisconnectAll
                  // clears.
                  connection.Dispose();
                  throw new ApplicationException(EncryptedResourceLoader.GetString(382287382) + slave.HostName);
               }
               m_Slaves.Add(connection);
            }
         }
      }
      catch
      {
         // Also covers exceptions from the connection constructor or from enumerating the input,
         // which drops the connections already started.
         DisconnectAll();
         throw;
      }
      DelegateHelper.RaiseEvent(this, SlavesChanged);
   }

   public void DisconnectAll()
   {
      lock (m_Lock)
      {
         // An empty list returns early and raises no event.
         if (!CollectionHelpers.ListHasItems(m_Slaves))
            return;
         foreach (SlaveConnection connection in m_Slaves)
            connection.Dispose();
         m_Slaves.Clear();
      }
      DelegateHelper.RaiseEvent(this, SlavesChanged);
   }

   public void Dispose()
   {
      DisconnectAll();
   }

   public IChronometer GetChronometer()
   {
      return m_Chronometer;
   }

   public IReadOnlyList<SlaveConnection> ConnectedSlaves
   {
      get
      {
         lock (m_Lock)
         {
            // Returns a snapshot copy, so callers can iterate it while connections change.
            return m_Slaves.ToArray();
         }
      }
   }

   public void AddSlavesChangedHandler(EventHandler handler)
   {
      SlavesChanged += handler;
   }

   public void RemoveSlavesChangedHandler(EventHandler handler)
   {
      SlavesChanged -= handler;
   }
}
