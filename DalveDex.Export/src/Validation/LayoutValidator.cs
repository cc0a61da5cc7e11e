using System.Globalization;
using DalveDex.Layout;

namespace DalveDex.Export.Validation;

/// <summary>
/// Checks a plan before it is exported, and says what would be wrong with the drawing
/// rather than leaving it to be found when the file is opened on the drawing office's
/// computer.
/// </summary>
public static class LayoutValidator
{
    /// <summary>
    /// Returns every issue with <paramref name="document"/>: a survey that does not fit the
    /// drawing area, a schedule that will be cut off, or a drawing that has no sheet at
    /// all. The most serious come first.
    /// </summary>
    public static IReadOnlyList<ExportIssue> Validate(PlanDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var issues = new List<ExportIssue>();
        var layout = document.Layout;

        // A page with no size and a drawing area with no room are both errors, and both are
        // reported when both hold.
        if (!layout.Page.IsUsable)
        {
            issues.Add(new ExportIssue(ExportSeverity.Error, "The sheet has no size, so there is nothing to export."));
        }

        if (!layout.Drawing.IsUsable)
        {
            issues.Add(new ExportIssue(
                ExportSeverity.Error,
                "The layout left no room for the drawing. Choose a larger sheet or a template with fewer schedules."));
        }

        // Clipping is only a warning, since the export still produces a file.
        if (!layout.FitsWithoutClipping)
        {
            issues.Add(new ExportIssue(
                ExportSeverity.Warning,
                string.Create(CultureInfo.CurrentCulture,
                    $"The survey does not fit the drawing area at {layout.Scale.Scale}, so part of it will be clipped.")));
        }

        foreach (var schedule in document.Schedules)
        {
            var region = PlanDocument.RegionFor(layout, schedule.Kind);
            // The first sheet holds as many rows as fit the schedule's region at the template row
            // height, but never more rows than the schedule has.
            var firstSheet = Math.Min(
                PlanTableMetrics.RowCapacity(region, layout.Template.TableRowHeightMillimetres),
                schedule.Rows.Count);
            // Rows on further sheets are added from every sheet carrying a schedule of the same
            // kind, e.g. 20 on the first sheet plus 15 and 15 covers a 50-row schedule.
            var covered = firstSheet + document.Sheets
                .Where(s => s.Schedule?.Kind == schedule.Kind)
                .Sum(s => s.RowCount);

            // A short count means rows would be lost, which is an error rather than a warning.
            if (covered < schedule.Rows.Count)
            {
                issues.Add(new ExportIssue(
                    ExportSeverity.Error,
                    string.Create(
                        CultureInfo.CurrentCulture,
                        $"{schedule.Caption} has {schedule.Rows.Count} rows but only {covered} would be printed.")));
            }
        }

        // More than one sheet is only information, so it sorts after any error or warning.
        if (document.SheetCount > 1)
        {
            issues.Add(new ExportIssue(
                ExportSeverity.Information,
                string.Create(CultureInfo.CurrentCulture,
                    $"The schedules do not fit on one sheet; the export runs to {document.SheetCount} sheets.")));
        }

        // The most serious come first, so opening the report shows what stops the export
        // rather than what merely worries about it.
        var ordered = new List<ExportIssue>();
        ordered.AddRange(issues.OrderByDescending(i => i.Severity));
        return ordered;
    }
}
