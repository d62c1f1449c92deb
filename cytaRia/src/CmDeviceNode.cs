using System;
using System.Runtime.InteropServices;
using System.Text;

namespace cytaRia
{
    /// <summary>
    /// A node of the Windows device tree (Configuration Manager, cfgmgr32.dll). Where that API is
    /// missing, as off Windows, <see cref="FromDeviceId"/> finds no node and the other calls throw
    /// <see cref="DllNotFoundException"/>.
    /// </summary>
    public sealed class CmDeviceNode
    {
        const int CR_SUCCESS = 0;

        readonly uint devInst;

        CmDeviceNode(uint devInst)
        {
            this.devInst = devInst;
        }

        /// <summary>
        /// The device instance ID, or null when it can't be read.
        /// </summary>
        public string DeviceId {
            get
            {
                uint length;
                if (CM_Get_Device_ID_Size(out length, devInst, 0) != CR_SUCCESS)
                {
                    return null;
                }
                var buffer = new StringBuilder((int)length + 1);
                return CM_Get_Device_IDW(devInst, buffer, (uint)buffer.Capacity, 0) == CR_SUCCESS ? buffer.ToString() : null;
            }
        }

        /// <summary>
        /// The parent node, or null at the root.
        /// </summary>
        public CmDeviceNode Parent {
            get
            {
                uint parent;
                return CM_Get_Parent(out parent, devInst, 0) == CR_SUCCESS ? new CmDeviceNode(parent) : null;
            }
        }

        /// <summary>
        /// The node of a present device with the given instance ID, or null when there is none (as
        /// where there is no device tree at all).
        /// </summary>
        public static CmDeviceNode FromDeviceId(string deviceId)
        {
            uint devInst;
            try
            {
                return CM_Locate_DevNodeW(out devInst, deviceId, 0) == CR_SUCCESS ? new CmDeviceNode(devInst) : null;
            }
            catch (DllNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// The node of the device that exposes the device interface path, or null when there is none.
        /// </summary>
        public static CmDeviceNode FromDevicePath(string devicePath)
        {
            IntPtr set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
            if (set == new IntPtr(-1))
            {
                return null;
            }
            try
            {
                var interfaceData = new SP_DEVICE_INTERFACE_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA)) };
                if (!SetupDiOpenDeviceInterfaceW(set, devicePath, 0, ref interfaceData))
                {
                    return null;
                }
                var infoData = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) };
                uint size;
                SetupDiGetDeviceInterfaceDetailW(set, ref interfaceData, IntPtr.Zero, 0, out size, IntPtr.Zero);
                IntPtr detail = Marshal.AllocHGlobal((int)size);
                try
                {
                    // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA_W: a DWORD and one WCHAR, packed to 8 on 64-bit.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    if (!SetupDiGetDeviceInterfaceDetailW(set, ref interfaceData, detail, size, out size, ref infoData))
                    {
                        return null;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(detail);
                }
                return new CmDeviceNode(infoData.DevInst);
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(set);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVICE_INTERFACE_DATA
        {
            public int cbSize;
            public Guid InterfaceClassGuid;
            public int Flags;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

        [DllImport("cfgmgr32.dll")]
        static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);

        [DllImport("cfgmgr32.dll")]
        static extern int CM_Get_Device_ID_Size(out uint length, uint devInst, uint flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        static extern int CM_Get_Device_IDW(uint devInst, StringBuilder buffer, uint bufferLength, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr classGuid, IntPtr parentWindow);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetupDiOpenDeviceInterfaceW(IntPtr set, string devicePath, uint flags, ref SP_DEVICE_INTERFACE_DATA interfaceData);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr set, ref SP_DEVICE_INTERFACE_DATA interfaceData, IntPtr detail, uint detailSize, out uint requiredSize, IntPtr infoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr set, ref SP_DEVICE_INTERFACE_DATA interfaceData, IntPtr detail, uint detailSize, out uint requiredSize, ref SP_DEVINFO_DATA infoData);
    }
}
