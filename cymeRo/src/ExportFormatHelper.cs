using System.Reflection;
using System.Text;
using cytaRia;

internal static class ExportFormatHelper
{
    public static string GetDescription(cymeRo.Core.Player.Export.ExportFormat format, out string filter)
    {
        var info = GetMetadata(format);
        var valueBuilder = new StringBuilder();
        GetMetadata(info, valueBuilder);
        // The filter pairs the CSV label with the bare extension, not a *.ext pattern.
        filter = StringsX.FileType_CSV + "|" + info.Extensions;
        return valueBuilder.ToString();
    }

    private static ExportFormatInfo GetMetadata(cymeRo.Core.Player.Export.ExportFormat format)
    {
        // Each enum value must carry an ExportFormatInfo attribute; without it the returned info
        // is null and the caller fails.
        return ReflectionHelper.GetCustomAttribute<ExportFormatInfo>(typeof (cymeRo.Core.Player.Export.ExportFormat).GetField(format.ToString(), BindingFlags.Public | BindingFlags.Static));
    }

    private static void GetMetadata(ExportFormatInfo info, StringBuilder valueBuilder)
    {
        // Produces a dialog filter such as "Title (*.csv)|*.csv".
        var extension = $"*.{info.Extensions}";
        valueBuilder.Append(info.Title);
        valueBuilder.Append(" (");
        valueBuilder.Append(extension);
        valueBuilder.Append(')');
        valueBuilder.Append('|');
        valueBuilder.Append(extension);
    }
}
