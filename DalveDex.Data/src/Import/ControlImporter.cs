using DalveDex.Data.Validation;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Data.Import;

/// <summary>The outcome of reading a control schedule.</summary>
public sealed record ControlImportResult(
    IReadOnlyList<ControlPoint> Stations,
    ValidationReport Report);

/// <summary>
/// Reads text control schedules and turns them into control stations - the
/// points a traverse is worked from.
///
/// <para>Like every importer in this project it is used through a preview, so
/// the user confirms the columns before anything is accepted. Nothing is
/// re-interpreted here.</para>
/// </summary>
public static class ControlImporter
{
    public static ImportPreview Preview(string path, char? delimiter = null)
        => CoordinateImporter.Preview(path, delimiter);

    public static ControlImportResult Import(
        string path, ColumnMapping mapping, char delimiter,
        string coordinateSystem = "Not set")
        => Convert(
            CoordinateImporter.Import(path, mapping, delimiter, SurveyPointKind.Control),
            coordinateSystem);

    public static ControlImportResult ImportRows(
        IReadOnlyList<TextRow> rows, ColumnMapping mapping,
        string coordinateSystem = "Not set")
        => Convert(
            CoordinateImporter.ImportRows(rows, mapping, SurveyPointKind.Control),
            coordinateSystem);

    private static ControlImportResult Convert(ImportResult result, string coordinateSystem)
    {
        var stations = new List<ControlPoint>();
        var issues = result.Report.Issues.ToList();

        // Points arrive already validated by the coordinate import; its issues are carried over
        // and new ones appended.
        foreach (SurveyPoint point in result.Points)
        {
            try
            {
                // Source is fixed to "Imported" and a missing description becomes empty, so every
                // station has both set.
                stations.Add(ControlPoint.Create(point.Id, point.Position, coordinateSystem) with
                {
                    Description = point.Description ?? string.Empty,
                    Source = "Imported",
                });
            }
            catch (ArgumentException ex)
            {
                issues.Add(new ValidationIssue(
                    IssueSeverity.Error, ex.Message, null));
            }
        }

        // Only reported when at least one station imported, so an empty schedule does not also
        // claim missing heights.
        if (stations.Count > 0 && stations.All(s => !s.HasElevation))
        {
            issues.Add(new ValidationIssue(
                IssueSeverity.Information,
                "No elevations were found, so the control schedule will show heights " +
                "as not levelled.", null));
        }

        return new ControlImportResult(stations, new ValidationReport(issues));
    }
}
