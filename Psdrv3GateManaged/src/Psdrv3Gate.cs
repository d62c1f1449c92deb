/*
 * Wraps a native USB access library for managed callers and picks at run time between a 64-bit and
 * a 32-bit copy of that library. Psdrv3Gate reads the process bitness once in its static
 * constructor, and each public method uses that flag to call the matching entry point in the
 * nested Amd64 or X86 class, which differ only in the DLL they import. Most wrappers pass the
 * native integer status to UsbException.ThrowIfStatusNotOk and then return the out value. The two
 * close methods only log a warning, and the control transfer methods hand the raw status back.
 * Handles flow from OpenDeviceByPath into the device calls and OpenEndPoint, whose handle in turn
 * feeds the endpoint and read thread calls.
 */
namespace Psdrv3GateManaged
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Holds no instance state; the only shared field is the is64bit flag, and the methods take no
    /// locks of their own.
    /// </summary>
    internal static class Psdrv3Gate
    {
        //---------------------------------------------------------------------------
        // Error codes
        //---------------------------------------------------------------------------
        public const int XN_STATUS_OK = 0;
        /// <summary>
        /// Named status values. Only XN_STATUS_OK is compared inside this class, while SendControl
        /// and ReceiveControl return raw statuses that callers can test against these names.
        /// </summary>
        public const int XN_STATUS_USB_TRANSFER_TIMEOUT = 0x20063;
        public const int XN_STATUS_USB_TRANSFER_STALL = 0x20064;
        public const int XN_STATUS_USB_NOT_ENOUGH_DATA = 0x2006e;

        /// <summary>
        /// Width in bytes of one entry in the path list from xnUSBEnumerateDevices.
        /// EnumerateDevices steps through the list by this stride, so it must equal the native
        /// entry size, or every path after the first is read from the wrong offset.
        /// </summary>
        public const int XN_FILE_MAX_PATH = 260;

        private const string DLL_NAME = "psdrv3gate.amd64.dll";

		/// <summary>
		/// Set once by the static constructor and read by every wrapper to choose Amd64 or X86.
		/// Being readonly, it cannot change after type initialization, so one process does not
		/// switch between the two libraries.
		/// </summary>
		private static readonly bool is64bit;
		
		/// <summary>
		/// Runs before any member of Psdrv3Gate is first used, so is64bit is fixed before any
		/// native call. Environment.Is64BitProcess describes the process, not the operating system,
		/// so a 32-bit process on 64-bit Windows takes the X86 path.
		/// </summary>
		static Psdrv3Gate (){
			is64bit = Environment.Is64BitProcess;
		}

        /// <summary>
        /// Gets a message for a status code from the native library and copies it into a managed
        /// string as ANSI text. The native pointer is not freed here. A null pointer yields an
        /// empty string rather than null, so callers such as the trace calls below can format the
        /// result directly.
        /// </summary>
        public static string GetStatusString(int status)
        {
            IntPtr p = is64bit ? Amd64.xnGetStatusString(status) : X86.xnGetStatusString(status);

            if (p != IntPtr.Zero)
            {
                return Marshal.PtrToStringAnsi(p);
            }

            return string.Empty;
        }

        /// <summary>
        /// Follows the same pattern as GetStatusString but fetches the status name, and also
        /// returns an empty string instead of null when the pointer is null.
        /// </summary>
        public static string GetStatusName(int status)
        {
            IntPtr p = is64bit ? Amd64.xnGetStatusName(status) : X86.xnGetStatusName(status);

            if (p != IntPtr.Zero)
            {
                return Marshal.PtrToStringAnsi(p);
            } 

            return string.Empty;
        }

        /// <summary>
        /// Initializes the native USB layer and passes its status to
        /// UsbException.ThrowIfStatusNotOk; Shutdown below is its counterpart.
        /// </summary>
        public static void Init()
        {
            int nRetVal = is64bit ? Amd64.xnUSBInit() : X86.xnUSBInit();
            UsbException.ThrowIfStatusNotOk(nRetVal);
        }

        public static void Shutdown()
        {
            int nRetVal = is64bit ? Amd64.xnUSBShutdown() : X86.xnUSBShutdown();
            UsbException.ThrowIfStatusNotOk(nRetVal);
        }

        /// <summary>
        /// Each read of this property makes a new native call, which fills version through the out
        /// parameter and checks the status again; nothing is cached.
        /// </summary>
        public static Version Version
        {
            get 
            { 
                Version version;
                int nRetVal = is64bit ? Amd64.xnGetVersion(out version) : X86.xnGetVersion(out version);
                UsbException.ThrowIfStatusNotOk(nRetVal);

                return version;
            }
        }

        /// <summary>
        /// Lists the device paths that match a vendor and product ID. The native call returns one
        /// pointer to a block that this code reads as count consecutive entries of XN_FILE_MAX_PATH
        /// bytes each, with a null-terminated ANSI string at the start of each entry.
        /// </summary>
        public static string[] EnumerateDevices(UInt16 vendorId, UInt16 productId)
        {
            IntPtr ppDeviceList = IntPtr.Zero;
            UInt32 count = 0;

            try
            {
                int nRetVal = is64bit ? 
                    Amd64.xnUSBEnumerateDevices(vendorId, productId, out ppDeviceList, out count) :
                    X86.xnUSBEnumerateDevices(vendorId, productId, out ppDeviceList, out count);

                UsbException.ThrowIfStatusNotOk(nRetVal);

                // When count is zero the result is an empty array and the loop below does not run.
                string[] paths = new string[count];

                IntPtr pDevice = ppDeviceList;

                for (int i = 0; i < count; i++)
                {
                    // PtrToStringAnsi stops at the first null byte, so the unused tail of each
                    // fixed-width entry is ignored.
                    paths[i] = Marshal.PtrToStringAnsi(pDevice);
                    // Advances by the fixed entry width, not by the string length. With three
                    // devices, the entries are read at offsets 0, 260 and 520 from ppDeviceList.
                    pDevice = IntPtr.Add(pDevice, XN_FILE_MAX_PATH);
                }

                // The managed strings are copies, so they stay valid after the finally block frees
                // the native list.
                return paths;
            }
            finally
            {
                // Frees the native list whenever a non-zero pointer came back, including when the
                // status check throws or a string copy fails, so the block is returned on every
                // exit path; a zero pointer skips the free.
                if (ppDeviceList != IntPtr.Zero)
                {
                    if (is64bit)
                    {
                        Amd64.xnUSBFreeDevicesList(ppDeviceList);
                    }
                    else
                    {
                        X86.xnUSBFreeDevicesList(ppDeviceList);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a device from a connection string, such as one returned by EnumerateDevices;
        /// DllImport marshals the string as ANSI by default. The handle returned is the input to
        /// the device and OpenEndPoint calls and must later be passed to CloseDeviceNoThrow.
        /// </summary>
        public static IntPtr OpenDeviceByPath(string connectionString)
        {
            IntPtr devHandle;
            int nRetVal = is64bit ?
                Amd64.xnUSBOpenDeviceByPath(connectionString, out devHandle) :
                X86.xnUSBOpenDeviceByPath(connectionString, out devHandle);

            UsbException.ThrowIfStatusNotOk(nRetVal);

            return devHandle;
        }

        /// <summary>
        /// Closes a device without throwing, so it can run in cleanup code without replacing an
        /// exception already in flight. A non-zero status is written as a trace warning that
        /// includes the handle, the code and the native message.
        /// </summary>
        public static void CloseDeviceNoThrow(IntPtr devHandle)
        {
            int nRetVal = is64bit ? Amd64.xnUSBCloseDevice(devHandle) : X86.xnUSBCloseDevice(devHandle);

            if (nRetVal != XN_STATUS_OK)
            {
                Trace.TraceWarning("xnUSBCloseDevice({0}) returns {1}. Message: {2}", devHandle, nRetVal, GetStatusString(nRetVal));
            }
        }

        /// <summary>
        /// The native side writes the speed as the underlying value of UsbSpeed, so the enum's
        /// numbering must match the native numbering.
        /// </summary>
        public static UsbSpeed GetDeviceSpeed(IntPtr devHandle)
        {
            UsbSpeed speed;
            int nRetVal = is64bit ?
                Amd64.xnUSBGetDeviceSpeed(devHandle, out speed) :
                X86.xnUSBGetDeviceSpeed(devHandle, out speed);

            UsbException.ThrowIfStatusNotOk(nRetVal);

            return speed;
        }

        /// <summary>
        /// Passes configId straight through and checks the status. GetConfig below reads the value
        /// back through an out byte.
        /// </summary>
        public static void SetConfig(IntPtr devHandle, byte configId)
        {
            int nRetVal = is64bit ? Amd64.xnUSBSetConfig(devHandle, configId) : X86.xnUSBSetConfig(devHandle, configId);
            UsbException.ThrowIfStatusNotOk(nRetVal);
        }

        public static byte GetConfig(IntPtr devHandle)
        {
            byte configId;
            int nRetVal = is64bit ? Amd64.xnUSBGetConfig(devHandle, out configId) : X86.xnUSBGetConfig(devHandle, out configId);
            UsbException.ThrowIfStatusNotOk(nRetVal);

            return configId;
        }

        /// <summary>
        /// Sends both the interface number and its alternate setting from one UsbInterface value in
        /// a single native call.
        /// </summary>
        public static void SetInterface(IntPtr devHandle, UsbInterface inter)
        {
            int nRetVal = is64bit ?
                Amd64.xnUSBSetInterface(devHandle, inter.Id, inter.AltId) :
                X86.xnUSBSetInterface(devHandle, inter.Id, inter.AltId);

            UsbException.ThrowIfStatusNotOk(nRetVal);
        }

        /// <summary>
        /// Rebuilds a UsbInterface from the two bytes the native side reports, so the result can be
        /// passed straight back to SetInterface.
        /// </summary>
        public static UsbInterface GetInterface(IntPtr devHandle)
        {
            byte interfaceId;
            byte altInterfaceId;

            int nRetVal = is64bit ?
                Amd64.xnUSBGetInterface(devHandle, out interfaceId, out altInterfaceId) :
                X86.xnUSBGetInterface(devHandle, out interfaceId, out altInterfaceId);

            UsbException.ThrowIfStatusNotOk(nRetVal);

            return new UsbInterface(interfaceId, altInterfaceId);
        }

        /// <summary>
        /// Sends a control transfer from pBuffer. The caller owns that memory and must keep
        /// bufferSize bytes valid until the call returns. Unlike most wrappers here, it returns the
        /// native status unchecked, so the caller decides how to treat codes such as
        /// XN_STATUS_USB_TRANSFER_TIMEOUT or XN_STATUS_USB_TRANSFER_STALL.
        /// </summary>
        public static int SendControl(IntPtr devHandle, UsbControlType type, byte request, ushort value, ushort index, IntPtr pBuffer, uint bufferSize, uint timeOut)
        {
            if (is64bit)
                return Amd64.xnUSBSendControl(devHandle, type, request, value, index, pBuffer, bufferSize, timeOut);
            else
                return X86.xnUSBSendControl(devHandle, type, request, value, index, pBuffer, bufferSize, timeOut);
        }

        /// <summary>
        /// The receive counterpart of SendControl. bytesReceived tells how much of the
        /// bufferSize-byte buffer was filled, and the raw status is returned, so a short read or a
        /// timeout reaches the caller as a value rather than an exception.
        /// </summary>
        public static int ReceiveControl(IntPtr devHandle, UsbControlType type, byte request, ushort value, ushort index, IntPtr pBuffer, uint bufferSize, out uint bytesReceived, uint timeOut)
        {
            if (is64bit)
                return Amd64.xnUSBReceiveControl(devHandle, type, request, value, index, pBuffer, bufferSize, out bytesReceived, timeOut);
            else
                return X86.xnUSBReceiveControl(devHandle, type, request, value, index, pBuffer, bufferSize, out bytesReceived, timeOut);
        }

        /// <summary>
        /// Opens one endpoint on an open device handle. The handle returned is what the endpoint
        /// and read thread methods below take, and it should be released with CloseEndPointNoThrow.
        /// </summary>
        public static IntPtr OpenEndPoint(IntPtr devHandle, UInt16 endPointId, UsbEndPointType endPointType, UsbDirection direction)
        {
            IntPtr endPointhandle;
            int nRetVal = is64bit ? 
                Amd64.xnUSBOpenEndPoint(devHandle, endPointId, endPointType, direction, out endPointhandle) :
                X86.xnUSBOpenEndPoint(devHandle, endPointId, endPointType, direction, out endPointhandle);

            UsbException.ThrowIfStatusNotOk(nRetVal);

            return endPointhandle;
        }

        /// <summary>
        /// Uses the same no-throw pattern as CloseDeviceNoThrow and logs a trace warning with the
        /// native message on any non-zero status.
        /// </summary>
        public static void CloseEndPointNoThrow(IntPtr endPointHandle)
        {
            int nRetVal = is64bit ? Amd64.xnUSBCloseEndPoint(endPointHandle) : X86.xnUSBCloseEndPoint(endPointHandle);

            if (nRetVal != XN_STATUS_OK)
            {
                Trace.TraceWarning("xnUSBCloseEndPoint({0}) returns {1}. Message: {2}", endPointHandle, nRetVal, GetStatusString(nRetVal));
            }
        }

        /// <summary>
        /// Reads the maximum packet size the native side reports for this endpoint and checks the
        /// status before returning it.
        /// </summary>
        public static UInt32 GetEndPointMaxPacketSize(IntPtr endPointHandle)
        {
            UInt32 maxPacketSize;
            int nRetVal = is64bit ?
                Amd64.xnUSBGetEndPointMaxPacketSize(endPointHandle, out maxPacketSize) :
                X86.xnUSBGetEndPointMaxPacketSize(endPointHandle, out maxPacketSize);

            UsbException.ThrowIfStatusNotOk(nRetVal);

            return maxPacketSize;
        }

        /// <summary>
        /// Abort, Flush and Reset each pass the endpoint handle straight to their native entry
        /// point and check the status; they differ only in which function they call.
        /// </summary>
        public static void AbortEndPoint(IntPtr endPointHandle)
        {
            int nRetVal = is64bit ? Amd64.xnUSBAbortEndPoint(endPointHandle) : X86.xnUSBAbortEndPoint(endPointHandle);
            UsbException.ThrowIfStatusNotOk(nRetVal);
        }

        public static void FlushEndPoint(IntPtr endPointHandle)
        {
            int nRetVal = is64bit ? Amd64.xnUSBFlushEndPoint(endPointHandle) : X86.xnUSBFlushEndPoint(endPointHandle);
            UsbException.ThrowIfStatusNotOk(nRetVal);
        }

        public static void ResetEndPoint(IntPtr endPointHandle)
        {
            int nRetVal = is64bit ? Amd64.xnUSBResetEndPoint(endPointHandle) : X86.xnUSBResetEndPoint(endPointHandle);
            UsbException.ThrowIfStatusNotOk(nRetVal);
        }

        /// <summary>
        /// Starts native reading on an endpoint with numBuffers buffers of bufferSize bytes and the
        /// given timeOut, passing callbackFunction as a function pointer and pCallbackData
        /// alongside it. The marshaled pointer does not keep the delegate alive. If the native side
        /// calls it after this returns, the caller must keep the delegate referenced until
        /// ShutdownReadThread has returned.
        /// </summary>
        public static void InitReadThread(IntPtr endPointHandle, uint bufferSize, uint numBuffers, uint timeOut, UsbReadCallback callbackFunction, IntPtr pCallbackData)
        {
            int nRetVal = is64bit ? 
                Amd64.xnUSBInitReadThread(endPointHandle, bufferSize, numBuffers, timeOut, callbackFunction, pCallbackData) :
                X86.xnUSBInitReadThread(endPointHandle, bufferSize, numBuffers, timeOut, callbackFunction, pCallbackData);

            UsbException.ThrowIfStatusNotOk(nRetVal);
        }

        /// <summary>
        /// Counterpart of InitReadThread for the same endpoint handle. It checks the status like
        /// the other wrappers.
        /// </summary>
        public static void ShutdownReadThread(IntPtr endPointHandle)
        {
            int nRetVal = is64bit ? Amd64.xnUSBShutdownReadThread(endPointHandle) : X86.xnUSBShutdownReadThread(endPointHandle);
            UsbException.ThrowIfStatusNotOk(nRetVal);
        }

		/// <summary>
		/// Entry points in the 64-bit library. DllImport loads a library only when one of its
		/// methods is first called, so a process that never takes the X86 branch never loads the
		/// x86 DLL. Every import uses Cdecl, which must match the native declarations, or the stack
		/// is cleaned up wrongly.
		/// </summary>
		private static class Amd64
		{
			/// <summary>
			/// Shadows the outer DLL_NAME inside this class, so every attribute here names the
			/// amd64 file explicitly; the file is found through the normal DLL search order.
			/// </summary>
			private const string DLL_NAME = "psdrv3gate.amd64.dll";
			
			[DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern IntPtr xnGetStatusString(int status);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern IntPtr xnGetStatusName(int status);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern void xnPrintError(int status, string userMessage);
	
	        //---------------------------------------------------------------------------
	        // USB General functions
	        //---------------------------------------------------------------------------
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBInit();
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBShutdown();
	
	        /// <summary>
	        /// The native side fills version through a pointer, so the managed Version layout must
	        /// match the native structure field for field.
	        /// </summary>
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnGetVersion(out Version version);
	
	        /// <summary>
	        /// astrDevicePaths receives native memory, which must go back through
	        /// xnUSBFreeDevicesList, as EnumerateDevices does in its finally block.
	        /// </summary>
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBEnumerateDevices(UInt16 vendorID, UInt16 productID, out IntPtr astrDevicePaths, out UInt32 count);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern void xnUSBFreeDevicesList(IntPtr astrDevicePaths);
	
	        /// <summary>
	        /// A managed string argument is marshaled to a temporary ANSI buffer that lasts only
	        /// for the call, so the native side must not keep the pointer.
	        /// </summary>
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBOpenDeviceByPath(string connectionString, out IntPtr devHandle);  // can be a path, a UID or whatever
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBCloseDevice(IntPtr devHandle);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBGetDeviceSpeed(IntPtr devHandle, out UsbSpeed devSpeed);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBSetConfig(IntPtr devHandle, byte configId);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBGetConfig(IntPtr devHandle, out byte configId);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBSetInterface(IntPtr devHandle, byte interfaceId, byte altInterfaceId);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBGetInterface(IntPtr devHandle, out byte interfaceId, out byte altInterfaceId);
	
	        /// <summary>
	        /// bufferSize counts the bytes at pBuffer, and timeOut is passed through unchanged.
	        /// </summary>
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBSendControl(
	            IntPtr devHandle,
	            UsbControlType type,
	            byte request,
	            UInt16 value,
	            UInt16 index,
	            IntPtr pBuffer,
	            UInt32 bufferSize,
	            UInt32 timeOut);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBReceiveControl(
	            IntPtr devHandle,
	            UsbControlType type,
	            byte request,
	            UInt16 value,
	            UInt16 index,
	            IntPtr pBuffer,
	            UInt32 bufferSize,
	            out UInt32 bytesReceived,
	            UInt32 timeOut);
	
	        //---------------------------------------------------------------------------
	        // USB Endpoint functions
	        //---------------------------------------------------------------------------
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBOpenEndPoint(IntPtr devHandle, UInt16 endPointId, UsbEndPointType endPointType, UsbDirection direction, out IntPtr endPointHandle);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBCloseEndPoint(IntPtr endPointHandle);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBGetEndPointMaxPacketSize(IntPtr endPointHandle, out UInt32 maxPacketSize);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBAbortEndPoint(IntPtr endPointHandle);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBFlushEndPoint(IntPtr endPointHandle);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBResetEndPoint(IntPtr endPointHandle);
	
	        //---------------------------------------------------------------------------
	        // USB Read thread functions
	        //---------------------------------------------------------------------------
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBInitReadThread(IntPtr endPointHandle, UInt32 bufferSize, UInt32 numBuffers, UInt32 timeOut, [MarshalAs(UnmanagedType.FunctionPtr)] UsbReadCallback callbackFunction, IntPtr pCallbackData);
	
	        [DllImport(Amd64.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
	        public static extern int xnUSBShutdownReadThread(IntPtr endPointHandle);
		}

        /// <summary>
        /// Mirrors Amd64 with the same signatures against the 32-bit library. Any change to a
        /// signature must be made in both classes, or one bitness will call the native function
        /// with mismatched arguments.
        /// </summary>
        private static class X86
        {
            /// <summary>
            /// Names the 32-bit library. It is resolved only when an X86 method is first called,
            /// which happens only when is64bit is false.
            /// </summary>
            private const string DLL_NAME = "psdrv3gate.x86.dll";

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr xnGetStatusString(int status);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr xnGetStatusName(int status);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void xnPrintError(int status, string userMessage);

            //---------------------------------------------------------------------------
            // USB General functions
            //---------------------------------------------------------------------------
            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBInit();

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBShutdown();

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnGetVersion(out Version version);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBEnumerateDevices(UInt16 vendorID, UInt16 productID, out IntPtr astrDevicePaths, out UInt32 count);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void xnUSBFreeDevicesList(IntPtr astrDevicePaths);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBOpenDeviceByPath(string connectionString, out IntPtr devHandle);  // can be a path, a UID or whatever

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBCloseDevice(IntPtr devHandle);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBGetDeviceSpeed(IntPtr devHandle, out UsbSpeed devSpeed);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBSetConfig(IntPtr devHandle, byte configId);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBGetConfig(IntPtr devHandle, out byte configId);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBSetInterface(IntPtr devHandle, byte interfaceId, byte altInterfaceId);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBGetInterface(IntPtr devHandle, out byte interfaceId, out byte altInterfaceId);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBSendControl(
                IntPtr devHandle,
                UsbControlType type,
                byte request,
                UInt16 value,
                UInt16 index,
                IntPtr pBuffer,
                UInt32 bufferSize,
                UInt32 timeOut);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBReceiveControl(
                IntPtr devHandle,
                UsbControlType type,
                byte request,
                UInt16 value,
                UInt16 index,
                IntPtr pBuffer,
                UInt32 bufferSize,
                out UInt32 bytesReceived,
                UInt32 timeOut);

            //---------------------------------------------------------------------------
            // USB Endpoint functions
            //---------------------------------------------------------------------------
            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBOpenEndPoint(IntPtr devHandle, UInt16 endPointId, UsbEndPointType endPointType, UsbDirection direction, out IntPtr endPointHandle);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBCloseEndPoint(IntPtr endPointHandle);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBGetEndPointMaxPacketSize(IntPtr endPointHandle, out UInt32 maxPacketSize);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBAbortEndPoint(IntPtr endPointHandle);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBFlushEndPoint(IntPtr endPointHandle);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBResetEndPoint(IntPtr endPointHandle);

            //---------------------------------------------------------------------------
            // USB Read thread functions
            //---------------------------------------------------------------------------
            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBInitReadThread(IntPtr endPointHandle, UInt32 bufferSize, UInt32 numBuffers, UInt32 timeOut, [MarshalAs(UnmanagedType.FunctionPtr)] UsbReadCallback callbackFunction, IntPtr pCallbackData);

            [DllImport(X86.DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBShutdownReadThread(IntPtr endPointHandle);
        }

    }
}
