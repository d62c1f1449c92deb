using FFmpeg.AutoGen;
using cytaRia;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

internal static class FFmpegLogger
{
    private static volatile bool registered;
    private static av_log_set_callback_callback logCallback;
    private static EventHandler<TraceEventArgs> logHandlers;
    [DllImport("kernel32", EntryPoint = "SetDllDirectory", SetLastError = true)]
    private static extern bool SetDllDirectory(string lpPathName);

    private static object syncRoot = new object();
    private static volatile TraceLevel logLevel = TraceLevel.Warning;
    /// <summary>
    /// Negated four-character tag, built little-endian: the first character sits in the lowest
    /// byte.
    /// </summary>
    public static readonly int EofMarker = -MakeTag('E', 'O', 'F', ' ');
    public static readonly int StdOutputHandle = -11;

    private static int MakeTag(char first, char second, char third, char fourth)
    {
        return first | second << 8 | third << 16 | fourth << 24;
    }

    public static bool IsRegistered()
    {
        return registered;
    }

    public static TraceLevel GetLogLevel()
    {
        return logLevel;
    }

    public static void SetLogLevel(TraceLevel level)
    {
        var lockObject = syncRoot;
        var lockTaken = false;

        try
        {
            Monitor.Enter(lockObject, ref lockTaken);

            // Pushes the level to the native side only once it is loaded; before that the value is
            // only stored and RegisterFfmpeg applies it.
            if (registered)
                ApplyLogLevel(level);

            logLevel = level;
        }
        finally
        {
            if (lockTaken) Monitor.Exit(lockObject);
        }
    }

    public static void AddLogHandler(EventHandler<TraceEventArgs> handler)
    {
        // Lock-free add: rebuilds the combined delegate and retries if another thread swapped the
        // list in between, so no concurrent add is lost.
        var current = logHandlers;

        EventHandler<TraceEventArgs> previous;
        do
        {
            previous = current;
            var combined = (EventHandler<TraceEventArgs>)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref logHandlers, combined, previous);
        } while (current != previous);
    }

    public static void RemoveLogHandler(EventHandler<TraceEventArgs> handler)
    {
        var current = logHandlers;

        EventHandler<TraceEventArgs> previous;
        do
        {
            previous = current;
            var remaining = (EventHandler<TraceEventArgs>)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref logHandlers, remaining, previous);
        } while (current != previous);
    }

    private static void ApplyLogLevel(TraceLevel level)
    {
        ToFfmpegLevel(level);
        ffmpeg.av_log_set_level(40);
    }

    private static int ToFfmpegLevel(TraceLevel level)
    {
        switch (level)
        {
            case TraceLevel.Verbose:
                return 40;
            case TraceLevel.Info:
                return 32;
            case TraceLevel.Warning:
                return 24;
            case TraceLevel.Error:
                return 16;
            case TraceLevel.Off:
                return -8;
            default:
                throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382301566),
                    string.Format(EncryptedResourceLoader.GetString(382301555), level, EncryptedResourceLoader.GetString(382301350)));
        }
    }

    /// <summary>
    /// Maps native levels back to TraceLevel; several native values share one TraceLevel, so this
    /// is not the exact inverse of ToFfmpegLevel.
    /// </summary>
    private static TraceLevel FromFfmpegLevel(int level)
    {
        switch (level)
        {
            case 40:
            case 48:
                return TraceLevel.Verbose;
            case 32:
            case 56:
                return TraceLevel.Info;
            case 24:
            case 1:
                return TraceLevel.Warning;
            case 16:
            case 8:
            case 0:
                return TraceLevel.Error;
            case -8:
                return TraceLevel.Off;
            default:

                throw new ArgumentOutOfRangeException(
                    EncryptedResourceLoader.GetString(382301370),
                    string.Format(EncryptedResourceLoader.GetString(382301555), level, EncryptedResourceLoader.GetString(382301350)));
        }
    }

    public static unsafe bool RegisterFfmpeg()
    {
        // Fast path without the lock; the flag is volatile and only set to true after registration
        // finishes under the lock, so a true read means setup is complete.
        if (registered) return true;
        var lockObject = syncRoot;
        var lockTaken = false;

        try
        {
            Monitor.Enter(lockObject, ref lockTaken);

            // The DLL search directory has to be set before the first ffmpeg call, because that
            // call is what loads the native libraries.
            if (!LoadNativeLibraries())
            {
                return false;
            }

            // FFmpeg registers its formats and codecs itself since version 4; asking the two
            // libraries for their versions is what loads them here.
            try
            {
                ffmpeg.avformat_version();
                ffmpeg.avcodec_version();
            }
            catch (Exception exception)
            {
                Log(TraceLevel.Error, EncryptedResourceLoader.GetString(382301391) + exception.Message);
                return false;
            }

            // Applies the stored level before installing the callback.
            ApplyLogLevel(logLevel);
            // Kept in a static field so the delegate handed to native code stays reachable and is
            // not collected while the callback is installed.
            logCallback = OnFfmpegLog;
            ffmpeg.av_log_set_callback(logCallback);
            // Set last, so IsRegistered and the fast path only report true once the callback is
            // live; every failure path above leaves it false and a later call can retry.
            registered = true;
        }
        finally
        {
            if (lockTaken) Monitor.Exit(lockObject);
        }

        return true;
    }

    private static unsafe void OnFfmpegLog(void* avClass, int level, string format, byte* args)
    {
        // Drops messages above the native level before formatting, so filtered-out lines cost no
        // formatting or marshalling.
        if (level > ffmpeg.av_log_get_level()) return;
        int lineSize = 1024;
        // The line is formatted into a 1024-byte stack buffer; the formatting call is given this
        // size, so longer messages are cut to fit rather than written past the end.
        var line = stackalloc byte[lineSize];
        // Passed by address because the native formatter reads and updates it between calls; 1
        // asks for the context prefix on this line.
        int printPrefix = 1;
        ffmpeg.av_log_format_line(avClass, level, format, args, line, lineSize, &printPrefix);
        var message = Marshal.PtrToStringAnsi((IntPtr)line);
        // FromFfmpegLevel throws for any level not listed in its switch, and this runs inside a
        // callback invoked from native code.
        Log(FromFfmpegLevel(level), message);
    }

    private static void Log(TraceLevel level, string message)
    {
        // Lower TraceLevel values are more severe, so a larger value means more verbose than the
        // configured level and is dropped.
        if (level > logLevel) return;

        // Read once into a local so a concurrent Add/RemoveLogHandler cannot null the field
        // between the check and the call.
        var handler = logHandlers;
        if (handler == null) return;

        handler(null, new TraceEventArgs(level, message));
    }

    private static bool LoadNativeLibraries()
    {
        var baseDirectory = GetAssemblyDirectory();
        var folderName = EncryptedResourceLoader.GetString(382301422) +
                         (Environment.Is64BitProcess
                             ? EncryptedResourceLoader.GetString(382318994)
                             : EncryptedResourceLoader.GetString(382319004));

        var libraryPath = Path.Combine(baseDirectory, folderName);
        if (!Directory.Exists(libraryPath))
        {
            Log(TraceLevel.Error, EncryptedResourceLoader.GetString(382301408) + libraryPath);
            return false;
        }
        // Read right after the P/Invoke declared with SetLastError, before any other call can
        // overwrite the last error, and only when the call reports failure.
        var error = SetDllDirectory(libraryPath) ? 0 : Marshal.GetLastWin32Error();
        if (error != 0)
        {
            Log(TraceLevel.Error,
                string.Format(EncryptedResourceLoader.GetString(382301214), libraryPath, error));
            return false;
        }
        // FFmpeg.AutoGen loads each library by its full path under RootPath, not through the search path.
        ffmpeg.RootPath = libraryPath;

        return true;
    }

    private static string GetAssemblyDirectory()
    {
        // CodeBase is a file URI; unescaping its path turns escapes such as %20 back into
        // characters so the directory can be found on disk.
        var uri = new UriBuilder(
            Assembly.GetExecutingAssembly().CodeBase);
        return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
    }
}
