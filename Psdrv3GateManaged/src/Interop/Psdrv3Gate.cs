using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Psdrv3GateManaged.Interop
{
    /// <summary>
    /// Static facade over the native OpenNI USB layer. Every call picks the 64-bit or 32-bit import
    /// set by process bitness, so both native libraries must expose the same entry points with the
    /// same signatures.
    /// </summary>
    internal static class Psdrv3Gate
    {
        /// <summary>
        /// Native status code for success. Every wrapper compares against this before returning or
        /// throwing.
        /// </summary>
        public const int XN_STATUS_OK = 0;

        /// <summary>
        /// Native status returned when a USB transfer does not complete within its timeout. Callers
        /// of SendControl and ReceiveControl get raw codes and can test for it.
        /// </summary>
        public const int XN_STATUS_USB_TRANSFER_TIMEOUT = 0x20063;

        /// <summary>
        /// Native status returned when the endpoint reports a stall.
        /// </summary>
        public const int XN_STATUS_USB_TRANSFER_STALL = 0x20064;

        /// <summary>
        /// Native status returned when fewer bytes arrived than the request needed.
        /// </summary>
        public const int XN_STATUS_USB_NOT_ENOUGH_DATA = 0x2006e;

        /// <summary>
        /// Fixed stride in bytes between entries of the native device path list. EnumerateDevices
        /// steps by exactly this amount, so it must match the native entry size.
        /// </summary>
        public const int XN_FILE_MAX_PATH = 260;

        /// <summary>
        /// Cached once so each call does not query the process bitness again. The choice cannot
        /// change for the life of the process.
        /// </summary>
        private static readonly bool is64bit;

        static Psdrv3Gate()
        {
            is64bit = Environment.Is64BitProcess;
        }

        /// <summary>
        /// Returns the native description for a status code. Returns an empty string, never null,
        /// when the native side gives no text.
        /// </summary>
        public static string GetStatusString(int status)
        {
            var ptr = is64bit ? Amd64.xnGetStatusString(status) : X86.xnGetStatusString(status);

            // The native side returns a null pointer for unknown codes. Reading through it would
            // fail, so that case maps to an empty string.
            if (ptr != IntPtr.Zero)
            {
                return Marshal.PtrToStringAnsi(ptr);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the native symbolic name for a status code, or an empty string when none exists.
        /// </summary>
        public static string GetStatusName(int status)
        {
            var ptr = is64bit ? Amd64.xnGetStatusName(status) : X86.xnGetStatusName(status);

            if (ptr != IntPtr.Zero)
            {
                return Marshal.PtrToStringAnsi(ptr);
            }

            return string.Empty;
        }

        /// <summary>
        /// Initializes the native USB subsystem. This must run before any device call, and a non-OK
        /// status is thrown as UsbException.
        /// </summary>
        public static void Init()
        {
            var status = is64bit ? Amd64.xnUSBInit() : X86.xnUSBInit();

            // Check status
            UsbException.ThrowIfStatusNotOk(status);
        }

        /// <summary>
        /// Shuts down the native USB subsystem. Per the native remarks this may affect other
        /// processes using the USB module, so call it once at application shutdown.
        /// </summary>
        public static void Shutdown()
        {
            var status = is64bit ? Amd64.xnUSBShutdown() : X86.xnUSBShutdown();

            // Check status
            UsbException.ThrowIfStatusNotOk(status);
        }

        /// <summary>
        /// Reads the native library version on each access. It throws if the native call reports
        /// failure.
        /// </summary>
        public static Version Version
        {
            get
            {
                var status = is64bit ? Amd64.xnGetVersion(out var version) : X86.xnGetVersion(out version);

                // Check status
                UsbException.ThrowIfStatusNotOk(status);

                return version;
            }
        }

        /// <summary>
        /// Lists connection strings of devices matching the vendor and product ids. A count of zero
        /// yields an empty array.
        /// </summary>
        public static string[] EnumerateDevices(UInt16 vendorId, UInt16 productId)
        {
            // Native pointer to array of strings
            var ptrList = IntPtr.Zero;

            // Size of array
            uint size = 0;

            // The native list is freed in finally, so it is released even when marshaling a string
            // throws.
            try
            {
                // Enumerate devices
                var status = is64bit ? Amd64.xnUSBEnumerateDevices(vendorId, productId, out ptrList, out size)
                                          : X86.xnUSBEnumerateDevices(vendorId, productId, out ptrList, out size);

                // Check status
                UsbException.ThrowIfStatusNotOk(status);

                // Allocate list
                var deviceList = new string [size];

                // Pointer to strings
                var ptrString = ptrList;

                // Read strings
                for (var i = 0; i < size; ++i)
                {
                    // Each entry is a null-terminated ANSI string inside a fixed-size slot.
                    deviceList[i] = Marshal.PtrToStringAnsi(ptrString);
                    // Advances to the next fixed slot rather than past the string's own length.
                    // For example, entry 2 starts at ptrList + 2 * 260 = ptrList + 520.
                    ptrString = ptrString + XN_FILE_MAX_PATH;
                }

                // Strings are copied into managed memory before the native list is freed in
                // finally, so the returned array stays valid afterwards.
                return deviceList;
            }
            finally
            {
                // Free list
                if (ptrList != IntPtr.Zero)
                {
                    // The list must be freed by the same native library that allocated it.
                    if (is64bit)
                    {
                        Amd64.xnUSBFreeDevicesList(ptrList);
                    }
                    else
                    {
                        X86.xnUSBFreeDevicesList(ptrList);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a device by a connection string, usually one from EnumerateDevices. On failure
        /// this throws and does not close a handle the native side may have set.
        /// </summary>
        public static IntPtr OpenDeviceByPath(string connectionString)
        {
            var status = is64bit ? Amd64.xnUSBOpenDeviceByPath(connectionString, out var devHandle)
                                      : X86.xnUSBOpenDeviceByPath(connectionString, out devHandle);

            // Check status
            // NOTE: Throw exception
            UsbException.ThrowIfStatusNotOk(status);

            // At this point only the device is open. Endpoints still have to be opened with
            // OpenEndPoint.
            return devHandle;
        }

        /// <summary>
        /// Closes a device and, per the native contract, all of its endpoints. Failure is only
        /// traced, so this can be used in cleanup and dispose paths.
        /// </summary>
        public static void CloseDeviceNoThrow(IntPtr devHandle)
        {
            var status = is64bit ? Amd64.xnUSBCloseDevice(devHandle) : X86.xnUSBCloseDevice(devHandle);

            // Check status
            if (status != XN_STATUS_OK)
            {
                // Logged as a warning rather than thrown, so cleanup continues.
                Trace.TraceWarning("xnUSBCloseDevice({0}) returns {1}. Message: {2}", devHandle, status, GetStatusString(status));
            }
        }

        /// <summary>
        /// Returns the negotiated bus speed. This throws on failure.
        /// </summary>
        public static UsbSpeed GetDeviceSpeed(IntPtr devHandle)
        {
            var status = is64bit ? Amd64.xnUSBGetDeviceSpeed(devHandle, out var devSpeed)
                                      : X86.xnUSBGetDeviceSpeed(devHandle, out devSpeed);

            // Check status
            UsbException.ThrowIfStatusNotOk(status);

            return devSpeed;
        }

        /// <summary>
        /// Selects the active USB configuration. This throws on failure.
        /// </summary>
        public static void SetConfig(IntPtr devHandle, byte configId)
        {
            var status = is64bit ? Amd64.xnUSBSetConfig(devHandle, configId)
                                      : X86.xnUSBSetConfig(devHandle, configId);

            // Check status
            UsbException.ThrowIfStatusNotOk(status);
        }

        /// <summary>
        /// Returns the active configuration id. This throws on failure.
        /// </summary>
        public static byte GetConfig(IntPtr devHandle)
        {
            var status = is64bit ? Amd64.xnUSBGetConfig(devHandle, out var configId)
                                      : X86.xnUSBGetConfig(devHandle, out configId);

            // Check status
            UsbException.ThrowIfStatusNotOk(status);

            return configId;
        }

        /// <summary>
        /// Selects the interface and alternate setting taken from the given UsbInterface.
        /// </summary>
        public static void SetInterface(IntPtr devHandle, UsbInterface inter)
        {
            var status = is64bit ? Amd64.xnUSBSetInterface(devHandle, inter.Id, inter.AltId)
                                      : X86.xnUSBSetInterface(devHandle, inter.Id, inter.AltId);

            // Check status
            UsbException.ThrowIfStatusNotOk(status);
        }

        /// <summary>
        /// Returns the active interface and alternate setting as one UsbInterface.
        /// </summary>
        public static UsbInterface GetInterface(IntPtr devHandle)
        {
            var status = is64bit ? Amd64.xnUSBGetInterface(devHandle, out var id, out var altId)
                                      : X86.xnUSBGetInterface(devHandle, out id, out altId);

            // Check status
            UsbException.ThrowIfStatusNotOk(status);

            // Both ids come from the same native call, so they describe one consistent setting.
            return new UsbInterface(id, altId);
        }

        /// <summary>
        /// Writes a control request. Unlike most wrappers this returns the raw status instead of
        /// throwing, so callers can handle timeout or stall. A timeout of 0 means wait without
        /// limit.
        /// </summary>
        public static int SendControl(IntPtr devHandle, UsbControlType type, byte request, UInt16 value, UInt16 index, IntPtr pBuffer, uint bufferSize, uint timeOut)
        {
            return is64bit ? Amd64.xnUSBSendControl(devHandle, type, request, value, index, pBuffer, bufferSize, timeOut)
                                : X86.xnUSBSendControl(devHandle, type, request, value, index, pBuffer, bufferSize, timeOut);
        }

        /// <summary>
        /// Reads a control response and returns the raw status. bytesReceived may be less than
        /// bufferSize. pBuffer must hold at least bufferSize bytes.
        /// </summary>
        public static int ReceiveControl(IntPtr devHandle, UsbControlType type, byte request, UInt16 value, UInt16 index, IntPtr pBuffer, uint bufferSize, out uint bytesReceived, uint timeOut)
        {
            return is64bit ? Amd64.xnUSBReceiveControl(devHandle, type, request, value, index, pBuffer, bufferSize, out bytesReceived, timeOut)
                                : X86.xnUSBReceiveControl(devHandle, type, request, value, index, pBuffer, bufferSize, out bytesReceived, timeOut);
        }

        /// <summary>
        /// Opens an endpoint on an open device and returns its handle. This throws on failure.
        /// </summary>
        public static IntPtr OpenEndPoint(IntPtr devHandle, ushort endPointId, UsbEndPointType endPointType, UsbDirection direction)
        {
            var status = is64bit ? Amd64.xnUSBOpenEndPoint(devHandle, endPointId, endPointType, direction, out var endPointHandle)
                                      : X86.xnUSBOpenEndPoint(devHandle, endPointId, endPointType, direction, out endPointHandle);

            // Check status
            UsbException.ThrowIfStatusNotOk(status);

            return endPointHandle;
        }

        /// <summary>
        /// Closes an endpoint, which also aborts its read thread. Failure is only traced, so this
        /// is suitable for cleanup.
        /// </summary>
        public static void CloseEndPointNoThrow(IntPtr endPointHandle)
        {
            var status = is64bit ? Amd64.xnUSBCloseEndPoint(endPointHandle)
                                      : X86.xnUSBCloseEndPoint(endPointHandle);

            // Check status
            if (status != XN_STATUS_OK)
            {
                // Logged instead of thrown, matching CloseDeviceNoThrow.
                Trace.TraceWarning("xnUSBCloseEndPoint({0}) returns {1}. Message: {2}", endPointHandle, status, GetStatusString(status));
            }
        }

        /// <summary>
        /// Returns the endpoint's maximum packet size.
        /// </summary>
        public static uint GetEndPointMaxPacketSize(IntPtr endPointHandle)
        {
            var status = is64bit ? Amd64.xnUSBGetEndPointMaxPacketSize(endPointHandle, out var maxPacketSize)
                                      : X86.xnUSBGetEndPointMaxPacketSize(endPointHandle, out maxPacketSize);

            // Check status
            UsbException.ThrowIfStatusNotOk(status);

            return maxPacketSize;
        }

        /// <summary>
        /// Aborts the transfer currently in progress on the endpoint. This throws on failure.
        /// </summary>
        public static void AbortEndPoint(IntPtr endPointHandle)
        {
            var status = is64bit ? Amd64.xnUSBAbortEndPoint(endPointHandle)
                                      : X86.xnUSBAbortEndPoint(endPointHandle);

            // Check status
            UsbException.ThrowIfStatusNotOk(status);
        }

        /// <summary>
        /// Flushes pending data on the endpoint. This throws on failure.
        /// </summary>
        public static void FlushEndPoint(IntPtr endPointHandle)
        {
            var status = is64bit ? Amd64.xnUSBFlushEndPoint(endPointHandle)
                                      : X86.xnUSBFlushEndPoint(endPointHandle);

            // Check status
            UsbException.ThrowIfStatusNotOk(status);
        }

        /// <summary>
        /// Resets the endpoint and the device pipe. Per the native remarks, any read thread on it
        /// is terminated first.
        /// </summary>
        public static void ResetEndPoint(IntPtr endPointHandle)
        {
            var status = is64bit ? Amd64.xnUSBResetEndPoint(endPointHandle)
                                      : X86.xnUSBResetEndPoint(endPointHandle);

            // Check status
            UsbException.ThrowIfStatusNotOk(status);
        }

        /// <summary>
        /// Starts the native read thread that delivers buffers to callbackFunction. The delegate is
        /// marshaled as a raw function pointer, so the caller must keep a reference to it until
        /// ShutdownReadThread or CloseEndPoint. Otherwise the garbage collector may collect it
        /// while native code still calls it.
        /// </summary>
        public static void InitReadThread(IntPtr endPointHandle, uint bufferSize, uint numBuffers, uint timeOut, UsbReadCallback callbackFunction, IntPtr pCallbackData)
        {
            var status = is64bit ? Amd64.xnUSBInitReadThread(endPointHandle, bufferSize, numBuffers, timeOut, callbackFunction, pCallbackData)
                                      : X86.xnUSBInitReadThread(endPointHandle, bufferSize, numBuffers, timeOut, callbackFunction, pCallbackData);

            // Check status
            UsbException.ThrowIfStatusNotOk(status);
        }

        /// <summary>
        /// Stops the read thread. After this the callback delegate may be released.
        /// </summary>
        public static void ShutdownReadThread(IntPtr endPointHandle)
        {
            var status = is64bit ? Amd64.xnUSBShutdownReadThread(endPointHandle)
                                      : X86.xnUSBShutdownReadThread(endPointHandle);

            // Check status
            UsbException.ThrowIfStatusNotOk(status);
        }

        /// <summary>
        /// Imports from the 64-bit native library, resolved relative to the executable.
        /// </summary>
        private static class Amd64
        {
            /// <summary>
            /// Relative path from executable
            /// </summary>
            private const string DLL_NAME = "OpenNI\\amd64\\OpenNI64.dll";

            #region OpenNI

            /// <summary>
            /// Wraps the original xnGetStatusString function 
            /// </summary>
            /// <param name="status">A valid status error code.</param>
            /// <returns>The text description of the status, if exists. Otherwise returns a <i>null</i> string.</returns>
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr xnGetStatusString(int status);

            /// <summary>
            /// Wraps the original xnGetStatusName function.
            /// </summary>
            /// <param name="status">A valid status error code</param>
            /// <returns>The text status name if exists. Otherwise returns a <i>null</i> string.</returns>
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr xnGetStatusName(int status);

            /// <summary>
            /// Wraps the original xnPrintError function.
            /// </summary>
            /// <param name="status">A valid status error code</param>
            /// <param name="userMessage">The text to be printed along with the description and error code and name</param>
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void xnPrintError(int status, string userMessage);

            #endregion OpenNI

            #region USBInit

            /// <summary>
            /// Initializes the OpenNI USB subsystem. 
            /// </summary>
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBInit();

            // Summary:
            //     Shuts down the OpenNI USB subsystem. 
            // Remarks:
            //     Using this module implies that USB Subsystem of OpenNI will open and claim
            //    devices using the OS default USB driver (e.g. libusb-1.0, DDK drivers etc.)
            //    See OpenNI.hpp for more information. 
            //     MUST be called at application shutdown, to ensure proper release of resources.
            //    Note that this may cause a failure of other processes which require access to
            //    the USB module. 
            // Returns:
            //     A Status code.
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBShutdown();

            #endregion USBInit

            #region USB

            // Summary:
            //     Get the current OpenNI version. 
            // Parameters:
            //   version:
            //     [out] The version
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnGetVersion(out Version version);

            // Summary:
            //     Enumerates a list of USB devices having the specified vendor and product
            //    ID. 
            // Parameters:
            //   vendorID:
            //     A 16 bit requested Vendor Identifier for the search
            //
            //   productID:
            //     A 16 bit requested Product Identifier for the search
            //
            //   astrDevicePaths:
            //     [out] A pointer to array of strings containing the connection string of all devices found; [Your Deallocation]
            //
            //   count:
            //     [out] The size of the list pointed to by "astrDevicePaths"
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBEnumerateDevices(UInt16 vendorID, UInt16 productID, out IntPtr astrDevicePaths, out uint count);

            // Summary:
            //     Free memory used be list of connections path. 
            // Parameters:
            // 'astrDevicePaths':
            //      array allocated in xnUSBEnumerateDevices
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void xnUSBFreeDevicesList(IntPtr astrDevicePaths);

            // Summary:
            //     Opens the specified USB device. 
            // Parameters:
            //   connectionString:
            //     A string containing the connection string of the device to open. It
            //    is recommended that the connection string is extracted using 'xnUSBEnumerateDevices'
            //    function.
            //
            //   devHandle:
            //     [out] The handle to the opened device. At this stage, no endpoints have
            //    been opened, only the device itself. Endpoints may be opened with 'xnUSBOpenEndPoint'
            //    before working with data streaming operations. If an error occurred and *pDevHandle
            //    is not NULL, one should call
            //          'xnUSBCloseDevice' on the handle stored inside *pDevHandle to avoid
            //    orphaning handles. 
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBOpenDeviceByPath(string connectionString, out IntPtr devHandle);

            // Summary:
            //     Closes the specified USB device handle. All endpoints opened in 'xnUSBOpenEndPoint'
            //    on the device handle are also closed
            // Parameters:
            //   DevHandle:
            //     [in] The handle to the opened device
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBCloseDevice(IntPtr devHandle);

            // Summary:
            //     Gets the speed of the device (low, full, high). 
            // Parameters:
            //   devHandle:
            //
            //   devSpeed:
            //     [out]
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBGetDeviceSpeed(IntPtr devHandle, out UsbSpeed devSpeed);

            // Summary:
            //     Sets the device current configuration. 
            // Parameters:
            //   devHandle:
            //     [in]
            //
            //   configId:
            //     [in] The configuration to set. 
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBSetConfig(IntPtr devHandle, byte configId);

            // Summary:
            //     Gets the device current configuration. 
            // Parameters:
            //   devHandle:
            //
            //   pConfigId:
            //     [out] A pointer to a variable to be filled with the currently active
            //    configuration
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBGetConfig(IntPtr devHandle, out byte configId);

            // Summary:
            //     Sets the device current interface. 
            // Parameters:
            //   devHandle:
            //
            //   interfaceId:
            //     [in] The interface identifier
            //
            //   altInterfaceId:
            //     [in] The alternate interface identifier
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBSetInterface(IntPtr devHandle, byte interfaceId, byte altInterfaceId);

            // Summary:
            //     Gets the device current interface. 
            // Parameters:
            //   devHandle:
            //
            //   interfaceId:
            //     [out] A pointer to a variable to be filled with the currently active
            //    interface
            //
            //   altInterfaceId:
            //     [out]
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBGetInterface(IntPtr devHandle, out byte interfaceId, out byte altInterfaceId);

            // Summary:
            //     Perform a USB control request. 
            // Parameters:
            //   devHandle:
            //     [in] The handle to the device on which to perform the control request
            //
            //   type:
            //     [in] Type of command to send.
            //
            //   request:
            //     [in] Request to send.
            //
            //   value:
            //     [in] Value to send with request
            //
            //   index:
            //     [in] Index to send with request
            //
            //   pBuffer:
            //     [in,out] A pointer to the memory which is to be written to the device
            //    or read from the device.
            //
            //   bufferSize:
            //     [in] Size in bytes of *pBuffer.
            //
            //   timeOut:
            //     [in] Timeout to use in making the request. A value of 0 means 'do not timeout'
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBSendControl(
                IntPtr devHandle,
                UsbControlType type,
                byte request,
                UInt16 value,
                UInt16 index,
                IntPtr pBuffer,
                uint bufferSize,
                uint timeOut);

            // Summary:
            //     Perform a USB control request. 
            // Parameters:
            //   devHandle:
            //     [in] The handle to the device on which to perform the control request
            //
            //   type:
            //     [in] Type of command to send.
            //
            //   request:
            //     [in] Request to send.
            //
            //   value:
            //     [in] Value to send with request
            //
            //   index:
            //     [in] Index to send with request
            //
            //   pBuffer:
            //     [in,out] A pointer to the memory which is to be written to the device
            //    or read from the device.
            //
            //   bufferSize:
            //     [in] Size in bytes of *pBuffer.
            //
            //   bytesReceived:
            //     [out] Number of bytes which were read into *pBuffer into this request
            //
            //   timeOut:
            //     [in] Timeout to use in making the request. A value of 0 means 'do not timeout'
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBReceiveControl(
                IntPtr devHandle,
                UsbControlType type,
                byte request,
                UInt16 value,
                UInt16 index,
                IntPtr pBuffer,
                uint bufferSize,
                out uint bytesReceived,
                uint timeOut);

            // Summary:
            //     Opens an USB endpoint. 
            // Parameters:
            //   devHandle:
            //     [in]
            //
            //   endPointId:
            //     [in] Endpoint ID
            //
            //   endPointType:
            //     [in] Endpoint type
            //
            //   direction:
            //     [in] Facilitated data flow direction
            //
            //   endPointHandle:
            //     [out] Opened endpoint handle
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBOpenEndPoint(
                IntPtr devHandle,
                ushort endPointId,
                UsbEndPointType endPointType,
                UsbDirection direction,
                out IntPtr endPointHandle);

            // Summary:
            //     Closes an open endpoint. After exit, the handle should no longer be used.
            //    If there was an open delivery thread, it is aborted.
            // Parameters:
            //   endPointHandle:
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBCloseEndPoint(IntPtr endPointHandle);

            // Summary:
            //     Gets the max packet size for the end point. 
            // Parameters:
            //   endPointHandle:
            //     [in]
            //
            //   maxPacketSize:
            //     [out]
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBGetEndPointMaxPacketSize(IntPtr endPointHandle, out uint maxPacketSize);

            // Summary:
            //     Aborts the current transfer from the end-point. 
            // Parameters:
            //   endPointHandle:
            //     [in] Open endpoint handle
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBAbortEndPoint(IntPtr endPointHandle);

            // Summary:
            //     Flushes the current open end-point. 
            // Parameters:
            //   endPointHandle:
            //     [in] Open endpoint handle
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBFlushEndPoint(IntPtr endPointHandle);

            // Summary:
            //     Resets an open endpoint and the parent's device pipe If this endpoint
            //    has an open delivery thread (see
            //    'xnUSBInitDeliveryThread') it is terminated prior to the reset.
            // Parameters:
            //   endPointHandle:
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBResetEndPoint(IntPtr endPointHandle);

            // Summary:
            //     Open delivery thread used for retrieving data from the device in a separate
            //    thread. Data is automatically queued to the callback (and automatically allocated
            //    and freed by the module).
            // Parameters:
            //   endPointHandle:
            //
            //   bufferSize:
            //     [in] Buffer size to use
            //
            //   numBuffers:
            //     [in] Number of buffers to use for buffering the incoming data
            //
            //   timeOut:
            //     [in] Transfer timeout to use
            //
            //   callbackFunction:
            //     [in] Callback to use l
            //
            //   pCallbackData:
            //     [in] Additional custom data to pass to the callback function
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBInitReadThread(
                IntPtr endPointHandle,
                uint bufferSize,
                uint numBuffers,
                uint timeOut,
                [MarshalAs(UnmanagedType.FunctionPtr)] UsbReadCallback callbackFunction,
                IntPtr pCallbackData);

            // Summary:
            //     Terminates the delivery thread of an open endpoint. 
            // Parameters:
            //   endPointHandle:
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBShutdownReadThread(IntPtr endPointHandle);

            #endregion USB
        }

        /// <summary>
        /// Imports from the 32-bit native library. Its signatures must stay identical to the Amd64
        /// set.
        /// </summary>
        private static class X86
        {
            /// <summary>
            /// Relative path from executable
            /// </summary>
            private const string DLL_NAME = "OpenNI\\x86\\OpenNI.dll";

            #region OpenNI

            /// <summary>
            /// Wraps the original xnGetStatusString function 
            /// </summary>
            /// <param name="status">A valid status error code.</param>
            /// <returns>The text description of the status, if exists. Otherwise returns a <i>null</i> string.</returns>
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr xnGetStatusString(int status);

            /// <summary>
            /// Wraps the original xnGetStatusName function.
            /// </summary>
            /// <param name="status">A valid status error code</param>
            /// <returns>The text status name if exists. Otherwise returns a <i>null</i> string.</returns>
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr xnGetStatusName(int status);

            /// <summary>
            /// Wraps the original xnPrintError function.
            /// </summary>
            /// <param name="status">A valid status error code</param>
            /// <param name="userMessage">The text to be printed along with the description and error code and name</param>
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void xnPrintError(int status, string userMessage);

            #endregion OpenNI

            #region USBInit

            /// <summary>
            /// Initializes the OpenNI USB subsystem. 
            /// </summary>
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBInit();

            // Summary:
            //     Shuts down the OpenNI USB subsystem. 
            // Remarks:
            //     Using this module implies that USB Subsystem of OpenNI will open and claim
            //    devices using the OS default USB driver (e.g. libusb-1.0, DDK drivers etc.)
            //    See OpenNI.hpp for more information. 
            //     MUST be called at application shutdown, to ensure proper release of resources.
            //    Note that this may cause a failure of other processes which require access to
            //    the USB module. 
            // Returns:
            //     A Status code.
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBShutdown();

            #endregion USBInit

            #region USB

            // Summary:
            //     Get the current OpenNI version. 
            // Parameters:
            //   version:
            //     [out] The version
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnGetVersion(out Version version);

            // Summary:
            //     Enumerates a list of USB devices having the specified vendor and product
            //    ID. 
            // Parameters:
            //   vendorID:
            //     A 16 bit requested Vendor Identifier for the search
            //
            //   productID:
            //     A 16 bit requested Product Identifier for the search
            //
            //   astrDevicePaths:
            //     [out] A pointer to array of strings containing the connection string of all devices found; [Your Deallocation]
            //
            //   count:
            //     [out] The size of the list pointed to by "astrDevicePaths"
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBEnumerateDevices(UInt16 vendorID, UInt16 productID, out IntPtr astrDevicePaths, out uint count);

            // Summary:
            //     Free memory used be list of connections path. 
            // Parameters:
            // 'astrDevicePaths':
            //      array allocated in xnUSBEnumerateDevices
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern void xnUSBFreeDevicesList(IntPtr astrDevicePaths);

            // Summary:
            //     Opens the specified USB device. 
            // Parameters:
            //   connectionString:
            //     A string containing the connection string of the device to open. It
            //    is recommended that the connection string is extracted using 'xnUSBEnumerateDevices'
            //    function.
            //
            //   devHandle:
            //     [out] The handle to the opened device. At this stage, no endpoints have
            //    been opened, only the device itself. Endpoints may be opened with 'xnUSBOpenEndPoint'
            //    before working with data streaming operations. If an error occurred and *pDevHandle
            //    is not NULL, one should call
            //          'xnUSBCloseDevice' on the handle stored inside *pDevHandle to avoid
            //    orphaning handles. 
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBOpenDeviceByPath(string connectionString, out IntPtr devHandle);

            // Summary:
            //     Closes the specified USB device handle. All endpoints opened in 'xnUSBOpenEndPoint'
            //    on the device handle are also closed
            // Parameters:
            //   DevHandle:
            //     [in] The handle to the opened device
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBCloseDevice(IntPtr devHandle);

            // Summary:
            //     Gets the speed of the device (low, full, high). 
            // Parameters:
            //   devHandle:
            //
            //   devSpeed:
            //     [out]
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBGetDeviceSpeed(IntPtr devHandle, out UsbSpeed devSpeed);

            // Summary:
            //     Sets the device current configuration. 
            // Parameters:
            //   devHandle:
            //     [in]
            //
            //   configId:
            //     [in] The configuration to set. 
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBSetConfig(IntPtr devHandle, byte configId);

            // Summary:
            //     Gets the device current configuration. 
            // Parameters:
            //   devHandle:
            //
            //   pConfigId:
            //     [out] A pointer to a variable to be filled with the currently active
            //    configuration
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBGetConfig(IntPtr devHandle, out byte configId);

            // Summary:
            //     Sets the device current interface. 
            // Parameters:
            //   devHandle:
            //
            //   interfaceId:
            //     [in] The interface identifier
            //
            //   altInterfaceId:
            //     [in] The alternate interface identifier
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBSetInterface(IntPtr devHandle, byte interfaceId, byte altInterfaceId);

            // Summary:
            //     Gets the device current interface. 
            // Parameters:
            //   devHandle:
            //
            //   interfaceId:
            //     [out] A pointer to a variable to be filled with the currently active
            //    interface
            //
            //   altInterfaceId:
            //     [out]
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBGetInterface(IntPtr devHandle, out byte interfaceId, out byte altInterfaceId);

            // Summary:
            //     Perform a USB control request. 
            // Parameters:
            //   devHandle:
            //     [in] The handle to the device on which to perform the control request
            //
            //   type:
            //     [in] Type of command to send.
            //
            //   request:
            //     [in] Request to send.
            //
            //   value:
            //     [in] Value to send with request
            //
            //   index:
            //     [in] Index to send with request
            //
            //   pBuffer:
            //     [in,out] A pointer to the memory which is to be written to the device
            //    or read from the device.
            //
            //   bufferSize:
            //     [in] Size in bytes of *pBuffer.
            //
            //   timeOut:
            //     [in] Timeout to use in making the request. A value of 0 means 'do not timeout'
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBSendControl(
                IntPtr devHandle,
                UsbControlType type,
                byte request,
                UInt16 value,
                UInt16 index,
                IntPtr pBuffer,
                uint bufferSize,
                uint timeOut);

            // Summary:
            //     Perform a USB control request. 
            // Parameters:
            //   devHandle:
            //     [in] The handle to the device on which to perform the control request
            //
            //   type:
            //     [in] Type of command to send.
            //
            //   request:
            //     [in] Request to send.
            //
            //   value:
            //     [in] Value to send with request
            //
            //   index:
            //     [in] Index to send with request
            //
            //   pBuffer:
            //     [in,out] A pointer to the memory which is to be written to the device
            //    or read from the device.
            //
            //   bufferSize:
            //     [in] Size in bytes of *pBuffer.
            //
            //   bytesReceived:
            //     [out] Number of bytes which were read into *pBuffer into this request
            //
            //   timeOut:
            //     [in] Timeout to use in making the request. A value of 0 means 'do not timeout'
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBReceiveControl(
                IntPtr devHandle,
                UsbControlType type,
                byte request,
                UInt16 value,
                UInt16 index,
                IntPtr pBuffer,
                uint bufferSize,
                out uint bytesReceived,
                uint timeOut);

            // Summary:
            //     Opens an USB endpoint. 
            // Parameters:
            //   devHandle:
            //     [in]
            //
            //   endPointId:
            //     [in] Endpoint ID
            //
            //   endPointType:
            //     [in] Endpoint type
            //
            //   direction:
            //     [in] Facilitated data flow direction
            //
            //   endPointHandle:
            //     [out] Opened endpoint handle
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBOpenEndPoint(
                IntPtr devHandle,
                ushort endPointId,
                UsbEndPointType endPointType,
                UsbDirection direction,
                out IntPtr endPointHandle);

            // Summary:
            //     Closes an open endpoint. After exit, the handle should no longer be used.
            //    If there was an open delivery thread, it is aborted.
            // Parameters:
            //   endPointHandle:
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBCloseEndPoint(IntPtr endPointHandle);

            // Summary:
            //     Gets the max packet size for the end point. 
            // Parameters:
            //   endPointHandle:
            //     [in]
            //
            //   maxPacketSize:
            //     [out]
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBGetEndPointMaxPacketSize(IntPtr endPointHandle, out uint maxPacketSize);

            // Summary:
            //     Aborts the current transfer from the end-point. 
            // Parameters:
            //   endPointHandle:
            //     [in] Open endpoint handle
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBAbortEndPoint(IntPtr endPointHandle);

            // Summary:
            //     Flushes the current open end-point. 
            // Parameters:
            //   endPointHandle:
            //     [in] Open endpoint handle
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBFlushEndPoint(IntPtr endPointHandle);

            // Summary:
            //     Resets an open endpoint and the parent's device pipe If this endpoint
            //    has an open delivery thread (see
            //    'xnUSBInitDeliveryThread') it is terminated prior to the reset.
            // Parameters:
            //   endPointHandle:
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBResetEndPoint(IntPtr endPointHandle);

            // Summary:
            //     Open delivery thread used for retrieving data from the device in a separate
            //    thread. Data is automatically queued to the callback (and automatically allocated
            //    and freed by the module).
            // Parameters:
            //   endPointHandle:
            //
            //   bufferSize:
            //     [in] Buffer size to use
            //
            //   numBuffers:
            //     [in] Number of buffers to use for buffering the incoming data
            //
            //   timeOut:
            //     [in] Transfer timeout to use
            //
            //   callbackFunction:
            //     [in] Callback to use l
            //
            //   pCallbackData:
            //     [in] Additional custom data to pass to the callback function
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBInitReadThread(
                IntPtr endPointHandle,
                uint bufferSize,
                uint numBuffers,
                uint timeOut,
                [MarshalAs(UnmanagedType.FunctionPtr)] UsbReadCallback callbackFunction,
                IntPtr pCallbackData);

            // Summary:
            //     Terminates the delivery thread of an open endpoint. 
            // Parameters:
            //   endPointHandle:
            [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
            public static extern int xnUSBShutdownReadThread(IntPtr endPointHandle);

            #endregion USB
        }
    }
}
