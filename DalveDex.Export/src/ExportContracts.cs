using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalveDex.Geometry;

namespace DalveDex.Export;

/// <summary>
/// A problem found while preparing or writing an export. Carries no user path or
/// project content — the caller decides redaction at the surface boundary.
/// </summary>
public sealed record ExportIssue(ExportSeverity Severity, string Message)
{
    /// <inheritdoc />
    public override string ToString() => $"{Severity}: {Message}";
}

/// <summary>Progress reported by a long-running export.</summary>
/// <param name="Stage">Plain-language description of what is happening now.</param>
/// <param name="Fraction">Overall completion in [0,1]; 1 on completion.</param>
public readonly record struct ExportProgress(string Stage, double Fraction);

/// <summary>Controls how a project is written as DXF model and paper space.</summary>
/// <remarks>
/// The drawing units are declared explicitly by <see cref="SurveyUnits"/> so a valuer can
/// open the file without guessing. DalveDex does not transform coordinates: the DXF
/// carries the supplied survey coordinates unchanged, with <see cref="LocalOrigin"/> as an
/// explicit, traceable local origin rather than a hidden conversion.
/// </remarks>
public sealed record DxfExportOptions
{
    /// <summary>Horizontal units the survey coordinates are expressed in.</summary>
    public DxfSurveyUnits SurveyUnits { get; init; } = DxfSurveyUnits.Metres;

    /// <summary>Whether to write model space (true north, survey coordinates).</summary>
    public bool IncludeModelSpace { get; init; } = true;

    /// <summary>Whether to write paper space (the mapping titled from the layout).</summary>
    public bool IncludePaperSpace { get; init; } = true;

    /// <summary>
    /// Optional local origin subtracted from all coordinates. Leave null to keep original
    /// coordinates — for instance when a file must register with others offered over the
    /// same channel. When supplied it is applied visibly and consistently to both spaces.
    /// </summary>
    public Coordinate? LocalOrigin { get; init; }

    /// <summary>
    /// Whether to declare a valid nominal text height in the header. When true, paper text
    /// heights equal the value a valuer needs without any caller scaling; when false, the
    /// header declares 0 and the validator reports that heights cannot be verified.
    /// </summary>
    public bool UseNominalTextHeight { get; init; } = true;

    /// <summary>A plain-language statement of the drawing units for the DXF header exchange.</summary>
    public string DescribeUnits()
    {
        // Any unit value other than Feet is described as metres, so a unit added later would be
        // reported as metres here until this test is extended. The paper space and angle wording
        // is fixed and does not follow the options.
        return $"Drawing units: {(SurveyUnits == DxfSurveyUnits.Feet ? "feet" : "metres")} " +
            "(model space, survey coordinates unchanged); paper space in millimetres; " +
            "angles in degrees from north, clockwise.";
    }
}

/// <summary>Optional, privacy-reduced titling carried into an export.</summary>
/// <remarks>
/// Empty members mean "not recorded" and are omitted from the file: an export must never
/// claim a surveyor or coordinate system the project does not actually record. The
/// <see cref="ApplicationVersion"/> identifies this software, never anyone's identity.
/// </remarks>
public sealed record ExportMetadata
{
    /// <summary>Map title; defaults to the project name when empty.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Operator-entered surveyor attribution; empty when not recorded.</summary>
    public string Surveyor { get; init; } = string.Empty;

    /// <summary>Recorded coordinate reference system name; empty when not recorded.</summary>
    public string CoordinateSystem { get; init; } = string.Empty;

    /// <summary>Representative scale denominator rendered as text (e.g. "1:500"); empty when unknown.</summary>
    public string Scale { get; init; } = string.Empty;

    /// <summary>Published layout template identifier, retained for provenance.</summary>
    public string Template { get; init; } = string.Empty;

    /// <summary>Application version written for provenance — software identity, not a person.</summary>
    public string ApplicationVersion { get; init; } = "GEO3NEX";

    /// <summary>Metadata with nothing recorded.</summary>
    public static ExportMetadata Empty { get; } = new ExportMetadata();

    /// <summary>
    /// A short plain-language statement for headers sheets: "1:500 — OSGB36 / British National Grid".
    /// Only recorded facts are included, so nothing is asserted that the project does not state.
    /// </summary>
    public string DescribeSubject()
    {
        // Each part is added only when it holds visible text, so a whitespace-only scale or system
        // name is treated as not recorded.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(Scale)) parts.Add(Scale);
        if (!string.IsNullOrWhiteSpace(CoordinateSystem)) parts.Add(CoordinateSystem);
        // Joining skips the separator when fewer than two parts remain. "1:500" with no system
        // gives "1:500", and with neither recorded the result is an empty string, not a dangling
        // dash.
        return string.Join(" — ", parts);
    }
}

/// <summary>Everything needed for one export, explicit — no current selection or dialog state.</summary>
public sealed record ExportRequest
{
    /// <summary>Where to write the export; a single file, or the stem for the zip-of-SVG format.</summary>
    public required string OutputPath { get; init; }

    /// <summary>The format to produce.</summary>
    public required ExportFormat Format { get; init; }

    /// <summary>Raster resolution for PNG and PDF image; ignored for vector formats.</summary>
    /// <remarks>150 dpi is the conventional low-cost preview size, 300 a standard print
    /// resolution, and 600 a high-quality one.</remarks>
    public double DotsPerInch { get; init; } = 300.0;

    /// <summary>Whether to overwrite an existing file; a re-export must not be destructive.</summary>
    public bool Overwrite { get; init; }

    /// <summary>DXF-specific options; ignored for other formats.</summary>
    public DxfExportOptions Dxf { get; init; } = new();

    /// <summary>Optional titling; empty members are omitted from the export.</summary>
    public ExportMetadata Metadata { get; init; } = ExportMetadata.Empty;
}

/// <summary>Outcome of an export: the files written, or why none were.</summary>
public sealed record ExportResult(
    bool Succeeded,
    IReadOnlyList<string> Files,
    IReadOnlyList<ExportIssue> Issues,
    string? ErrorId = null)
{
    /// <summary>Only the operator-actionable issues (<see cref="ExportSeverity.Error"/>).</summary>
    public IEnumerable<ExportIssue> Errors => Issues.Where(i => i.Severity == ExportSeverity.Error);

    /// <summary>
    /// A plain-language one-line summary. Reports file names, never full paths, so the
    /// result is safe to show or attach to a support reference.
    /// </summary>
    public string Describe()
    {
        // Success is decided by the flag alone, not by the file list or the issues. A successful
        // result may still carry warnings, and they do not appear in this summary.
        if (Succeeded)
        {
            // Exactly one file is reported by its name alone, so a single export is identified
            // without exposing its folder. Zero or several files are reported only as a count,
            // which reads "Exported 0 files." when a success lists no files.
            return Files.Count == 1
                ? $"Exported {Path.GetFileName(Files[0])}."
                : $"Exported {Files.Count} files.";
        }

        // The first issue of Error severity is the message shown. Warnings and information are
        // skipped even when they come first. With no error issue at all, a generic sentence stands
        // in, so a failure never yields an empty summary.
        var first = Errors.FirstOrDefault()?.Message ?? "The export did not complete.";
        // The reference is appended only when an ErrorId is present. A failure with no ErrorId
        // shows the message alone, for example "Target exists. (reference E42)" against plain
        // "Target exists.".
        return ErrorId is null ? first : $"{first} (reference {ErrorId})";
    }
}
