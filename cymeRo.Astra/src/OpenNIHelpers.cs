/*
 * Adds extension methods on OpenNI Device that read raw device properties through the native
 * Device_getProperty export of NiWrapper.dll. Each method allocates unmanaged memory, asks for one
 * property by numeric id, converts the bytes into a string or an OBCameraParams, and frees the
 * memory in a finally block. Each reports success through its bool result.
 */
using System;
using System.Runtime.InteropServices;
using OpenNIWrapper;

namespace cymeRo.Astra
{
    internal static class OpenNIHelpers
    {
        [DllImport("NiWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 Device_getProperty(IntPtr objectHandler, Int32 propertyId, IntPtr data, ref Int32 dataSize);

        /// <summary>
        /// Without NiWrapper.dll (the native half of OpenNIWrapper) no property can be read: the call fails
        /// like a property the device doesn't have.
        /// </summary>
        private static Int32 GetProperty(IntPtr objectHandler, Int32 propertyId, IntPtr data, ref Int32 dataSize)
        {
            try
            {
                // The native call takes dataSize as the buffer size and may rewrite it; callers
                // check the rewritten length.
                return Device_getProperty(objectHandler, propertyId, data, ref dataSize);
            }
            catch (DllNotFoundException)
            {
                // Callers treat only a return of 0 as success, so this nonzero value makes them
                // fail.
                return -1;
            }
        }

        public static bool TryGetModelName(this Device device, out string modelName)
        {
            var length = 32;
            var ptr = Marshal.AllocHGlobal(length + 2);
            try
            {
                // Success needs both a zero status and a positive returned length. The string is
                // read from the buffer up to its first null byte.
                if ((GetProperty(device.Handle, 0x11, ptr, ref length) == 0) && (length > 0))
                {
                    modelName = Marshal.PtrToStringAnsi(ptr);
                    return true;
                }

                modelName = null;
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public static bool TryGetSerialNumber(this Device device, out string serialNumber)
        {
            var length = 12;
            var ptr = Marshal.AllocHGlobal(length + 2);
            try
            {
                if ((GetProperty(device.Handle, 0x10, ptr, ref length) == 0) && (length > 0))
                {
                    serialNumber = Marshal.PtrToStringAnsi(ptr);
                    return true;
                }

                serialNumber = null;
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public static bool TryGetCameraParams(this Device device, out OBCameraParams cameraParams)
        {
            var length = Marshal.SizeOf<OBCameraParams>();
            var ptr = Marshal.AllocHGlobal(length);
            try
            {
                const int cameraParamId = 0x0E;
                // The size check rejects both a shorter block and a larger one, so a struct is
                // only read from a block of exactly its own size.
                if ((GetProperty(device.Handle, cameraParamId, ptr, ref length) == 0) &&
                    (length == Marshal.SizeOf<OBCameraParams>()))
                {
                    cameraParams = Marshal.PtrToStructure<OBCameraParams>(ptr);
                    // After a successful read the parameters stay in the out value even when
                    // IsValid is false and false is returned.
                    return cameraParams.IsValid;
                }

                // On failure the out value is all zeros, which IsValid also rejects.
                cameraParams = default;
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
