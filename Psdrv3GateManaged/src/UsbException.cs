using System;

namespace Psdrv3GateManaged
{
    /// <summary>
    /// A failed call into the psdrv3gate library, with the library's own text for its status code.
    /// </summary>
    public class UsbException : Exception
    {
        private UsbException(int status)
            : base(string.Format("0x{0:X}: {1}", status, Psdrv3Gate.GetStatusString(status)))
        {
        }

        internal static void ThrowIfStatusNotOk(int status)
        {
            if (status != Psdrv3Gate.XN_STATUS_OK)
                throw new UsbException(status);
        }
    }
}
