/*
 * Serves one file at a time from a fixed directory through a WCF endpoint. TryStartHost opens a
 * ServiceHost around this single instance on a free port. A client calls Open to get a session id
 * and the file length, then calls GetDataPortion for successive positions, and ends with Close.
 * The service calls, the properties and Dispose take m_Lock, and the private helpers run only
 * under it, so calls are handled one at a time even though the service allows concurrent calls.
 * After each portion the next one is begun at once into m_ReadBuffer, and events are raised only
 * after the lock is released.
 */
using cytaRia;
using cymeRo.Communication;
using cymeRo.Communication.Distributed.FileTransfer;
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;

[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
internal sealed partial class FileTransferHost : IDisposable, IFileTransferService
{
   /// <summary>
   /// Number of ports tried; only AddressAlreadyInUseException leads to another try.
   /// </summary>
   private const int MaxStartAttempts = 3;

   private FileType m_FileType;
   private string m_Directory;
   private ServiceHost m_Host;
   private FileStream m_File;
   /// <summary>
   /// Array handed back by GetDataPortion and reused while portions keep the same length, so an
   /// array a caller received is overwritten by the next portion of equal size.
   /// </summary>
   private byte[] m_Portion;
   private byte[] m_ReadBuffer;
   /// <summary>
   /// Read started by BeginReadAt and not yet ended, with the offset it started at; null when no
   /// read is in flight.
   /// </summary>
   private IAsyncResult m_PendingRead;
   private long m_PendingReadPosition;
   private IPEndPoint m_LocalEndPoint;
   private readonly object m_Lock = new object();
   /// <summary>
   /// Guid.Empty marks that no session is open; Close and Dispose reset it to that.
   /// </summary>
   private Guid m_SessionId = Guid.Empty;

   private event EventHandler SessionChanged;
   private event EventHandler PortionRead;
   private event EventHandler SessionOpened;

   public FileTransferHost(FileType fileType, string directory)
   {
      m_FileType = fileType;
      // Normalised to end in exactly one separator, so the prefix test in Open cannot match a
      // sibling directory whose name only starts with the same text.
      m_Directory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      m_ReadBuffer = new byte[TransportSettings.BufferSize];
   }

   private static readonly TraceWriter s_Log = new TraceWriter(EncryptedResourceLoader.GetString(382331412));

   public IPEndPoint LocalEndPoint()
   {
      return m_LocalEndPoint;
   }

   private void SetLocalEndPoint(IPEndPoint endPoint)
   {
      m_LocalEndPoint = endPoint;
   }

   public bool TryStartHost(NetworkAdapterInfo adapter)
   {
      s_Log.Information(EncryptedResourceLoader.GetString(382331204));
      lock (m_Lock)
      {
         Binding binding = TransportSettings.CreateBinding();
         // The loop below runs with 3, then 2, then 1 attempts left, and stops once the count
         // reaches 0: three tries in all.
         int attemptsLeft = MaxStartAttempts;
         bool opened = false;
         IPEndPoint endPoint;
         ServiceHost host;
         do
         {
            // A negative result means no free port was found on the adapter's address, which ends
            // the start without retrying.
            int port = PortFinder.FindFreePort(adapter.IPAddress, 1024, 49151, 31416);
            if (port < 0)
            {
               s_Log.Error(EncryptedResourceLoader.GetString(382331451));
               return false;
            }
            endPoint = new IPEndPoint(adapter.IPAddress, port);
            string address = TransportSettings.FormatEndpoint(endPoint);
            // Each attempt builds a new host around this same object, which WCF allows because the
            // service is marked single-instance.
            host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(IFileTransferService), binding, new Uri(address));
            try
            {
               host.Open();
               opened = true;
            }
            catch (AddressAlreadyInUseException)
            {
               // The port was taken between the search and Open, so the loop tries again with a
               // newly found port.
               s_Log.Information(EncryptedResourceLoader.GetString(382331490), endPoint);
            }
            catch (Exception ex)
            {
               // Any other failure ends the start at once, without further tries.
               s_Log.Error(ex, null);
               return false;
            }
            if (opened)
               break;
         }
         while (--attemptsLeft > 0);

         if (!opened)
         {
            s_Log.Error(EncryptedResourceLoader.GetString(382334355), MaxStartAttempts);
            return false;
         }
         // Only a host that opened is kept; LocalEndPoint returns null until this point.
         m_Host = host;
         SetLocalEndPoint(endPoint);
         s_Log.Information(EncryptedResourceLoader.GetString(382334421), endPoint);
      }
      return true;
   }

   public void Dispose()
   {
      s_Log.Information(EncryptedResourceLoader.GetString(382331089));
      lock (m_Lock)
      {
         if (m_SessionId != Guid.Empty)
         {
            s_Log.Information(EncryptedResourceLoader.GetString(382334432), m_SessionId);
            m_SessionId = Guid.Empty;
         }
         if (m_Host != null)
         {
            try
            {
               // Abort ends the host without waiting for calls in progress; its failure is only
               // logged so that the file is still released below.
               m_Host.Abort();
            }
            catch (Exception ex)
            {
               s_Log.Warning(ex, null);
            }
            m_Host = null;
            SetLocalEndPoint(null);
         }
         if (m_File != null)
         {
            m_File.Dispose();
            m_File = null;
         }
         m_PendingRead = null;
         m_Portion = null;
      }
      s_Log.Information(EncryptedResourceLoader.GetString(382331252));
   }

   public long TotalSize
   {
      get
      {
         lock (m_Lock)
         {
            // Returns 0 while no file is open; otherwise the open file's length, the same value
            // Open reports.
            return m_File != null ? m_File.Length : 0L;
         }
      }
   }

   public void AddSessionChangedHandler(EventHandler handler)
   {
      SessionChanged += handler;
   }

   public void RemoveSessionChangedHandler(EventHandler handler)
   {
      SessionChanged -= handler;
   }

   public long CurrentPosition
   {
      get
      {
         lock (m_Lock)
         {
            return m_File != null ? m_File.Position : 0L;
         }
      }
   }

   public void AddPortionReadHandler(EventHandler handler)
   {
      PortionRead += handler;
   }

   public void RemovePortionReadHandler(EventHandler handler)
   {
      PortionRead -= handler;
   }

   public bool IsOpened
   {
      get
      {
         lock (m_Lock)
         {
            return m_File != null;
         }
      }
   }

   public void AddSessionOpenedHandler(EventHandler handler)
   {
      SessionOpened += handler;
   }

   public void RemoveSessionOpenedHandler(EventHandler handler)
   {
      SessionOpened -= handler;
   }

   bool IFileTransferService.Open(string fileName, out Guid sessionId, out long fileLength)
   {
      s_Log.Information(EncryptedResourceLoader.GetString(382334237), fileName);
      sessionId = Guid.Empty;
      fileLength = 0L;
      lock (m_Lock)
      {
         // Only one session at a time: a second Open is refused until Close or Dispose.
         if (m_SessionId != Guid.Empty)
         {
            s_Log.Warning(EncryptedResourceLoader.GetString(382334253));
            return false;
         }
         // Both tests must pass: the extension matches m_FileType, and the full path lies under
         // m_Directory, compared without regard to case.
         if (!m_FileType.IsMatchingExtension(fileName) || !Path.GetFullPath(fileName).StartsWith(m_Directory, StringComparison.OrdinalIgnoreCase))
         {
            s_Log.Warning(EncryptedResourceLoader.GetString(382334315));
            return false;
         }
         try
         {
            // FileShare.Read lets other readers open the file but no writer while the session
            // holds it.
            m_File = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
         }
         catch (Exception ex)
         {
            s_Log.Error(ex, null);
            return false;
         }
         try
         {
            // Starts reading the first portion now so a later GetDataPortion at 0 finds it in
            // flight; on failure the file is dropped and no session is created.
            BeginReadAt(0L);
         }
         catch (Exception ex)
         {
            s_Log.Error(ex, null);
            m_File.Dispose();
            m_File = null;
            fileLength = 0L;
            return false;
         }
         fileLength = m_File.Length;
         // The session id is assigned only after every step has succeeded.
         m_SessionId = sessionId = Guid.NewGuid();
      }
      DelegateHelper.RaiseEventAsync(this, SessionChanged);
      DelegateHelper.RaiseEventAsync(this, SessionOpened);
      return true;
   }

   bool IFileTransferService.Reopen(Guid sessionId)
   {
      s_Log.Information(EncryptedResourceLoader.GetString(382334091), sessionId);
      lock (m_Lock)
      {
         // Only checks the id against the current session; nothing is reopened or moved.
         return IsSessionValid(sessionId, EncryptedResourceLoader.GetString(382334105));
      }
   }

   bool IFileTransferService.GetDataPortion(Guid sessionId, long position, out byte[] data)
   {
      s_Log.Information(EncryptedResourceLoader.GetString(382334124), sessionId, position);
      data = null;
      lock (m_Lock)
      {
         if (!IsSessionValid(sessionId, EncryptedResourceLoader.GetString(382334157)))
            return false;
         // For an empty file every position fails here.
         if (position < 0L || position >= m_File.Length)
         {
            s_Log.Warning(EncryptedResourceLoader.GetString(382334168) + position.ToString());
            return false;
         }
         try
         {
            // Keeps the read already in flight if it began at this position, otherwise ends it and
            // starts a new one here; EndPendingRead then waits for it.
            BeginReadAt(position);
            int bytesRead = EndPendingRead();
            int expectedSize = GetPortionSize(position);
            // A short read counts as a failure rather than returning fewer bytes.
            if (bytesRead != expectedSize)
               throw new IOException(string.Format(LocalizedResources.GetText(), expectedSize, bytesRead));
            if (m_Portion == null || m_Portion.Length != bytesRead)
               m_Portion = new byte[bytesRead];
            Array.Copy(m_ReadBuffer, m_Portion, bytesRead);
            data = m_Portion;
            position += bytesRead;
            // Read-ahead: if BufferSize were 4096 and the file 10000 bytes, calls at 0, 4096 and
            // 8192 get 4096, 4096 and 1808 bytes; after the last, position is 10000 and no read is
            // begun.
            if (position < m_File.Length)
               BeginReadAt(position);
         }
         catch (Exception ex)
         {
            // The session stays open after a failed read, so the client can ask for the same
            // position again.
            s_Log.Warning(ex, null);
            return false;
         }
      }
      DelegateHelper.RaiseEventAsync(this, PortionRead);
      return true;
   }

   bool IFileTransferService.Close(Guid sessionId)
   {
      s_Log.Information(EncryptedResourceLoader.GetString(382334202), sessionId);
      lock (m_Lock)
      {
         if (!IsSessionValid(sessionId, EncryptedResourceLoader.GetString(382333961)))
            return false;
         try
         {
            // The read-ahead must be ended before the stream closes; its error is only logged so
            // the file is still closed.
            EndPendingRead();
         }
         catch (Exception ex)
         {
            s_Log.Warning(ex, null);
         }
         try
         {
            m_File.Close();
         }
         catch (Exception ex)
         {
            s_Log.Warning(ex, null);
         }
         m_File = null;
         m_Portion = null;
         m_SessionId = Guid.Empty;
      }
      // Close raises all three events because the position, the session and the open state all
      // change.
      DelegateHelper.RaiseEventAsync(this, PortionRead);
      DelegateHelper.RaiseEventAsync(this, SessionChanged);
      DelegateHelper.RaiseEventAsync(this, SessionOpened);
      return true;
   }

   private bool IsSessionValid(Guid sessionId, string operation)
   {
      // Rejects a mismatched id and also the no-session marker, so a call made while no session is
      // open fails even when it passes Guid.Empty.
      if (m_SessionId != sessionId || sessionId == Guid.Empty)
      {
         s_Log.Warning(EncryptedResourceLoader.GetString(382333981), operation, m_SessionId, sessionId);
         return false;
      }
      return true;
   }

   private int GetPortionSize(long position)
   {
      int size = TransportSettings.BufferSize;
      // Clamps the last portion to the bytes that remain, e.g. position 8192 in a 10000-byte file
      // with a 4096 buffer gives 1808.
      if (position + size > m_File.Length)
         size = (int) (m_File.Length - position);
      return size;
   }

   private void BeginReadAt(long position)
   {
      // At most one read is in flight. A request for the position already being read leaves that
      // read running; any other waits for it first, so two reads never fill m_ReadBuffer at once.
      if (m_PendingRead != null)
      {
         if (m_PendingReadPosition == position)
            return;
         EndPendingRead();
      }
      // Seeks only when needed; after a read-ahead the stream usually already stands at the
      // requested offset.
      if (m_File.Position != position)
         m_File.Position = position;
      int size = GetPortionSize(position);
      m_PendingRead = m_File.BeginRead(m_ReadBuffer, 0, size, null, null);
      m_PendingReadPosition = position;
   }

   // Waits for the read begun by BeginReadAt and returns the bytes it put into m_ReadBuffer; 0 when none is pending.
   private int EndPendingRead()
   {
      if (m_PendingRead == null)
         return 0;
      IAsyncResult pendingRead = m_PendingRead;
      // Cleared before EndRead so that an EndRead which throws does not leave a stale pending read
      // behind.
      m_PendingRead = null;
      return m_File.EndRead(pendingRead);
   }
}
