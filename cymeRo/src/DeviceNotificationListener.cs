/*
 * Listens for Windows device arrival and removal by hooking a WPF window's message loop and
 * registering that window for device-interface notifications. Register must run first; it attaches
 * WndProc and stores the notification handle. WndProc then raises deviceChanged on each arrival or
 * remove-complete message. Dispose unhooks the window and releases the registration. Handlers can
 * be added and removed from any thread without a lock.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

sealed class DeviceNotificationListener : IDisposable
{
 IntPtr? notificationHandle;

 HwndSource hwndSource;

 EventHandler deviceChanged;

 public void Dispose() => Dispose(true);

 /// <summary>
 /// Only the disposing path touches the managed hook and source. The native registration is
 /// released on either path and then cleared, so a second call does nothing.
 /// </summary>
 void Dispose(bool disposing)
 {
  if(disposing)
  {
   hwndSource?.RemoveHook(WndProc);

   hwndSource?.Dispose();
   hwndSource = null;

   GC.SuppressFinalize(this);
  }

  if(notificationHandle != null)
  {
   UnregisterDeviceNotification(notificationHandle.Value);
   notificationHandle = null;
  }
 }

 /// <summary>
 /// Lock-free add. CompareExchange stores the combined delegate only if the field still holds the
 /// snapshot. Otherwise the loop retries against the newer value, so a handler added at the same
 /// time on another thread is not lost.
 /// </summary>
 public void AddDeviceChanged(EventHandler handler)
 {
  var evtHandler = deviceChanged;
  EventHandler tmp;
  do
  {
   tmp = evtHandler;
   var d = Delegate.Combine(tmp, handler);
   evtHandler = System.Threading.Interlocked.CompareExchange(ref deviceChanged, (EventHandler)d, tmp);
  }
  while(evtHandler != tmp);
 }

 public void RemoveDeviceChanged(EventHandler handler)
 {
  var evtHandler = deviceChanged;
  EventHandler tmp;
  do
  {
   tmp = evtHandler;
   var d = Delegate.Remove(tmp, handler);
   evtHandler = System.Threading.Interlocked.CompareExchange(ref deviceChanged, (EventHandler)d, tmp);
  }
  while(evtHandler != tmp);
 }

 /// <summary>
 /// A second call throws while a registration is held, because the field would otherwise be
 /// overwritten and the earlier handle could not be released.
 /// </summary>
 public void Register(System.Windows.Window wnd)
 {
  if(notificationHandle != null)
   throw new InvalidOperationException(EncryptedResourceLoader.GetString(382331730));

  // EnsureHandle creates the native window if it does not exist yet, so registration works before
  // the window is shown.
  var hWnd     = new System.Windows.Interop.WindowInteropHelper(wnd).EnsureHandle();
  hwndSource = HwndSource.FromHwnd(hWnd);
  hwndSource.AddHook(WndProc);

  var dbi = new DevBroadcastHeader
   {
    DeviceType = DBT_DEVTYP_DEVICEINTERFACE,
    Reserved   = 0,
    ClassGuid  = DeviceInterfaceClassGuid,
    Flags      = 0
   };
  // Size is taken from the marshaled layout so that the native call receives the byte length of
  // the structure it reads.
  dbi.Size        = Marshal.SizeOf(dbi);

  var devIntf = Marshal.AllocHGlobal(dbi.Size);

  try
  {
   Marshal.StructureToPtr(dbi, devIntf, false);

   // Reading the error afterwards depends on SetLastError = true on the import below.
   var handle = RegisterDeviceNotification(hWnd, devIntf, DEVICE_NOTIFY_WINDOW_HANDLE | DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);

   if(handle == IntPtr.Zero)
   {
    var errorCode = Marshal.GetHRForLastWin32Error();

    Marshal.ThrowExceptionForHR(errorCode);
   }

   // The handle is stored only after success. The unmanaged filter buffer is freed in finally
   // whether or not the call threw.
   notificationHandle = handle;
  }
  finally
  {
   Marshal.FreeHGlobal(devIntf);
  }
 }

 /// <summary>
 /// Win32 message, event and flag values used by Register and WndProc.
 /// </summary>
 const int WM_DEVICECHANGE                  = 0x219;

 const int DBT_DEVICEARRIVAL                = 0x8000;
 const int DBT_DEVICEREMOVECOMPLETE         = 0x8004;

 const int DBT_DEVTYP_DEVICEINTERFACE       = 5;

 const int DEVICE_NOTIFY_WINDOW_HANDLE      = 0x00000000;
 const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;

 // The interface class is hidden text: the registration takes every class (the filter's class is then ignored).
 static readonly Guid DeviceInterfaceClassGuid = Guid.Empty;

 /// <summary>
 /// Other WM_DEVICECHANGE events and all other messages are ignored. handled stays false, so other
 /// hooks and default processing still see every message.
 /// </summary>
 IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
 {
  if(msg == WM_DEVICECHANGE)
  {
   var val = wParam.ToInt32();

   if(val == DBT_DEVICEARRIVAL ||
      val == DBT_DEVICEREMOVECOMPLETE)
   {
    deviceChanged?.Invoke(this, EventArgs.Empty);
   }
  }

  handled = false;
  return IntPtr.Zero;
 }

 [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
 static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

 [System.Runtime.InteropServices.DllImport("user32.dll")]
 static extern bool UnregisterDeviceNotification(IntPtr hHandle);

 /// <summary>
 /// Sequential field layout copied into unmanaged memory by Register to serve as the notification
 /// filter.
 /// </summary>
 struct DevBroadcastHeader
 {
  public int Size;
  public int DeviceType;
  public int Reserved;

  public Guid ClassGuid;

  public short Flags;
 }
}
