/*
 * Works out which compression methods a group of video formats can all share, and applies this to
 * the channels of a compound video mode. Per-format lists come from VideoFormatHandler. For a
 * collection, the first format's list is returned directly when every format equals the first.
 * Otherwise the lists are intersected by testing each CompressionMethod enum value against every
 * list. SupportsCompression requires a non-empty shared set for the primary channel and, when one
 * exists, for the secondary channel too.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using cymeRo.Base.VideoSource;
using cymeRo.Core;

internal static class CompressionExtensions
{
    /// <summary>
    /// This is the shared empty result for an empty format collection and for modes without a
    /// secondary channel.
    /// </summary>
    private static readonly IReadOnlyCollection<CompressionMethod> NoCompressionMethods = new CompressionMethod[0];

    public static IReadOnlyCollection<CompressionMethod> GetCompressionMethods(this VideoFormat fmt)
    {
        return VideoFormatHandler.ForFormat(fmt).GetCompressionMethods();
    }
    public static IReadOnlyCollection<CompressionMethod> GetCommonCompressionMethods(this IReadOnlyCollection<VideoFormat> fmts)
    {
        if (fmts.Count == 0)
            return NoCompressionMethods;

        var firstFmt = fmts.First();
        var extensionConsistent = fmts.Skip(1).All(extension => extension == firstFmt);
        if (extensionConsistent)
            return firstFmt.GetCompressionMethods();

        // The Select is lazy, so the handler lookups run again for each enum value tested below.
        // The result keeps the enum's declaration order.
        var compressionMethodsPerExtension = fmts.Select(GetCompressionMethods);

        return Enum.GetValues(typeof(CompressionMethod)).Cast<CompressionMethod>()
            .Where(method => compressionMethodsPerExtension.All(extension => extension.Contains(method)))
            .ToList();
    }
    public static IReadOnlyCollection<CompressionMethod> GetPrimaryCompressionMethods(this CompoundVideoMode cvm)
    {
        return cvm.Select(vm => vm.PrimaryChannelDescriptor.Format).ToList().GetCommonCompressionMethods();
    }
    public static IReadOnlyCollection<CompressionMethod> GetSecondaryCompressionMethods(this CompoundVideoMode cvm)
    {
        // This check is needed before SecondaryChannelDescriptor is read for any mode.
        if (!cvm.HasSecondaryChannel)
            return NoCompressionMethods;

        return cvm.Select(vm => vm.SecondaryChannelDescriptor.Format).ToList().GetCommonCompressionMethods();
    }
    public static bool SupportsCompression(this CompoundVideoMode cvm)
    {
        if (!cvm.GetPrimaryCompressionMethods().Any())
            return false;

        if (!cvm.HasSecondaryChannel)
            return true;
        return cvm.GetSecondaryCompressionMethods().Any();
    }
}
