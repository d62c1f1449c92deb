/*
 * Provides small shared helpers: rounded statistics put into a resource-loaded template, a row
 * size looked up from a fixed table, bulk disposal that logs failures instead of propagating them,
 * and rethrowing an ApplicationException found inside an AggregateException. The static
 * constructor fills the trace writer and the size table, which DisposeAll and GetLevelSize rely
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Miscellaneous shared UI utility functions
/// </summary>
internal static class ApplicationHelpers
{
    private static readonly cytaRia.TraceWriter s_pTraceWriter;
    /// <summary>
    /// Indexed by level; the last entry, 4, serves every level above 10.
    /// </summary>
    private static readonly int[] s_aLevelSizes;

    /// <summary>
    /// The static constructor was lost to the protector; written in the plainest form: a trace writer named by the
    /// class, and screens in a row for 0 to 10 screens, as near a square as the count allows.
    /// </summary>
    static ApplicationHelpers()
    {
        s_pTraceWriter = new cytaRia.TraceWriter(typeof(ApplicationHelpers));
        s_aLevelSizes = new[] { 1, 1, 2, 2, 2, 3, 3, 3, 3, 3, 4 };
    }

    public static string FormatStatistics(zalleLixMath.StatisticalValue a_pValue,
        int a_nPrecision)
    {
        // Each value is rounded to a_nPrecision decimals with Math.Round's default to-even rule.
        // The values fill template arguments 0 to 3 in the order average, min, max, deviation.
        return string.Format(EncryptedResourceLoader.GetString(382325015), Math.Round(a_pValue.Average, a_nPrecision), Math.Round(a_pValue.Min, a_nPrecision), Math.Round(a_pValue.Max, a_nPrecision), Math.Round(a_pValue.Deviation, a_nPrecision));
    }

    public static int GetLevelSize(int a_nLevel)
    {
        // Levels beyond the table are clamped to its last index, so level 7 gives 3 and level 25
        // gives 4. A negative level throws IndexOutOfRangeException.
        return s_aLevelSizes[Math.Min(a_nLevel, s_aLevelSizes.Length - 1)];
    }

    public static void DisposeAll(IDisposable[] a_aDisposableArray)
    {
        DisposeAll((IEnumerable<IDisposable>)a_aDisposableArray);
    }

    public static void DisposeAll(IEnumerable<IDisposable> a_aDisposableEnum)
    {
        if (a_aDisposableEnum != null)
        {
            foreach (IDisposable pDisposablePart in a_aDisposableEnum)
            {
                if (pDisposablePart == null)
                    continue;
                try
                {
                    pDisposablePart.Dispose();
                }
                catch (Exception pEx)
                {
                    // A failing Dispose is logged with the element's type and the loop continues,
                    // so one bad element does not stop the rest from being disposed.
                    s_pTraceWriter.Warning(pEx, EncryptedResourceLoader.GetString(382325070), pDisposablePart.GetType());
                }
            }
        }
    }

    public static void DisposeChildren(this FramePlayer a_pPlayer)
    {
        if (a_pPlayer != null)
        {
            // The player is disposed first. Then each track's frame sink that implements
            // IDisposable is disposed, and OfType drops sinks that do not implement it.
            a_pPlayer.Dispose();
            var aTracks = a_pPlayer.GetTracks();
            DisposeAll(aTracks.Select(a_pTrack => a_pTrack.GetFrameSink()).OfType<IDisposable>());
        }
    }

    public static void ThrowInnerApplicationException(AggregateException a_pException)
    {
        ApplicationException pThrowableException = a_pException.InnerExceptions.OfType<ApplicationException>().FirstOrDefault();
        // When no inner exception is an ApplicationException, the method returns normally and the
        // caller must deal with the aggregate itself.
        if (pThrowableException != null)
            throw pThrowableException;
    }
}
