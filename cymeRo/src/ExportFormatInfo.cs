using System;

/// <summary>
/// Describes an export format on its ExportFormat member: the title and the file extension that the
/// save dialog offers.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
internal sealed class ExportFormatInfo : Attribute
{
    public string Title { get; set; }

    public string Extensions { get; set; }
}
