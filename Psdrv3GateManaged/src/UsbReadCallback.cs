using System;

namespace Psdrv3GateManaged
{
    /// <summary>
    ///  Callback function type for USB read completion
    /// </summary>
    /// <param name="pBuffer">[in] buffer containing data</param>
    /// <param name="bufferSize">[in] buffer size</param>
    /// <param name="pCallbackData">[in,out] Custom callback data</param>
    /// <returns>should we continue to read</returns>
    public delegate bool UsbReadCallback(IntPtr pBuffer, Int32 bufferSize, IntPtr pCallbackData);
}
