using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Data.Validation;

namespace DalveDex.Data.Import;

/// <summary>One line from a text export, whether or not it could be read as a point.</summary>
/// <param name="LineNumber">The 1-based line in the file, for pointing back at what it came from.</param>
/// <param name="RawLine">The line exactly as it appeared, so nothing is lost silently.</param>
/// <param name="Id">The point id, when the line gave one.</param>
/// <param name="X">The easting, when the line gave one.</param>
/// <param name="Y">The northing, when the line gave one.</param>
/// <param name="Z">The elevation, when the line gave one. Optional even for a parsed record.</param>
/// <param name="Status">Whether the line was read cleanly, read ambiguously, or skipped outright.</param>
/// <param name="Message">A human-facing note for the Import preview; never thrown.</param>
public sealed record TextCoordinateRecord(
    int LineNumber,
    string RawLine,
    string? Id,
    double? X,
    double? Y,
    double? Z,
    TextRecordStatus Status,
    string? Message)
{
    /// <summary>A record is included unless it is uncertain or lacks an easting or a northing.</summary>
    public bool IncludedByDefault => Status != TextRecordStatus.Uncertain && X.HasValue && Y.HasValue;
}
