/*
 * Reads values by passing a fixed key string to Invoke on an executor, together with a payload
 * stream, both obtained from DynamicInvoker. The assembly version and a lock object are captured
 * once in the static constructor.
 */
using System;
using System.IO;

internal static class BuildInfo2
{
    private static readonly Version version;

    private static readonly object syncRoot;

    private static object cachedValue;

    static BuildInfo2()
    {
        syncRoot = new object();
        version = typeof(BuildInfo2).Assembly.GetName().Version;
    }

    /// <summary>
    /// Assigns the out value from arguments[0] in the finally block, so value is set even when
    /// Invoke throws. The returned object must be a boolean for the cast to succeed.
    /// </summary>
    public static bool TryReadSetting(out string value)
    {
        object[] arguments = new object[1];
        ExportExecutor executor = DynamicInvoker.GetExecutor();
        Stream resourceStream = DynamicInvoker.GetPayloadStream();
        bool result;
        try
        {
            result = (bool)executor.Invoke(resourceStream, "<JH3\\K7\\[;", arguments);
        }
        finally
        {
            value = (string)arguments[0];
        }
        return result;
    }

    private static object GetValue()
    {
        return DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetPayloadStream(), "YD.aaK7\\[A", null);
    }
}
