using System;
using System.Runtime.InteropServices;
using cytaRia;

/// <summary>
/// The Windows shell's list of the program's recent files (its jump list and the system's recent
/// items). The list is a convenience: when the shell refuses, that is only traced.
/// </summary>
internal static class WindowsRecentFilesList
{
    private static readonly TraceWriter trace = new TraceWriter(typeof(WindowsRecentFilesList));

    private const int SHARD_PATHW = 3;

    public static void Add(string fileName)
    {
        try
        {
            SHAddToRecentDocs(SHARD_PATHW, fileName);
        }
        catch (Exception ex)
        {
            trace.Warning(ex, "Failed to add {0} to the recent files", fileName);
        }
    }

    public static void Remove(string fileName)
    {
        try
        {
            var destinations = (IApplicationDestinations)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("86c14003-4d6b-4ef3-a7b4-0506663b2e68")));
            SHCreateItemFromParsingName(fileName, IntPtr.Zero, new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), out object item);
            destinations.RemoveDestination(item);
        }
        catch (Exception ex)
        {
            trace.Warning(ex, "Failed to remove {0} from the recent files", fileName);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHAddToRecentDocs(int flags, string path);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr bindContext, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.Interface)] out object item);

    [ComImport, Guid("12337d35-94c6-48a0-bce7-6a9c69d4d600"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationDestinations
    {
        void SetAppID([MarshalAs(UnmanagedType.LPWStr)] string appId);

        void RemoveDestination([MarshalAs(UnmanagedType.IUnknown)] object item);

        void RemoveAllDestinations();
    }
}
