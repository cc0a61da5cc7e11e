using SkiaSharp;

namespace DalveDex.Export.Reports;

/// <summary>A titled, bordered table of rows of equal arity.</summary>
public sealed record ReportTable(
    string Title,
    IReadOnlyList<string> Header,
    IReadOnlyList<double> Widths,
    IReadOnlyList<bool> RightAligned,
    IReadOnlyList<string[]> Rows);

/// The data every report target reads, built once from one <see cref="ParcelData"/>.
public sealed class ParcelReportModel
{
    /// <summary>
    /// Used when no note of its own is supplied.
    /// </summary>
    public const string DefaultNote =
        "This report is generated from the survey/project data contained within BRIDADEX. Coordinates, dimensions and areas should be interpreted within the stated coordinate reference system and survey context.";

    public required ParcelData Parcel { get; init; }
    /// Identification
    public required string Subtitle { get; init; }
    public required string Generated { get; init; }
    /// <summary>
    /// Version and Summary may be null; the report targets decide what to show instead.
    /// </summary>
    public required string? Version { get; init; }
    /// Location / extent / technical — the "key: value" property pages.
    public required string? Summary { get; init; }
    /// <summary>
    /// Each list holds ordered key/value pairs, so the order here is the order printed.
    /// </summary>
    public required IReadOnlyList<(string Key, string Value)> Location { get; init; }
    public required IReadOnlyList<(string Key, string Value)> Areas { get; init; }
    public required IReadOnlyList<(string Key, string Value)> Technical { get; init; }
    /// <summary>
    /// Every row of a table should have as many cells as its header, widths and alignment flags.
    /// </summary>
    public required IReadOnlyList<ReportTable> Tables { get; init; }
    public required string Note { get; init; }

    /// null or white-space is one state, and it is "Not provided".
    internal static string OrNotProvided(string? v) => string.IsNullOrWhiteSpace(v) ? "Not provided" : v.Trim();
}
