using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveDex.Data.Import;
using DalveDex.Data.Validation;
using DalveDex.Survey;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// The import wizard: coordinate file → header mapping → frame and grid → import.
/// Pure MVVM — it knows about models and importers, never about a window. The
/// preview it shows is exactly what the import will read, because both go
/// through the same <see cref="CoordinateImporter"/>.
/// </summary>
public sealed partial class ImportWizardViewModel : ObservableObject
{
    /// <summary>
    /// Null until a file loads successfully; HasFile, BuildColumns and Refresh all key off it, so a
    /// failed Load leaves the previous preview in place.
    /// </summary>
    private DalveDex.Data.Import.ImportPreview? preview;
    private ColumnMapping mapping = new();
    /// <summary>
    /// Set while SyncColumnRoles writes roles back, so the role-change callback those writes raise
    /// does not rebuild the mapping again and recurse.
    /// </summary>
    private bool suppressRoleSync;
    private IReadOnlyList<SurveyPoint> importedPoints = Array.Empty<SurveyPoint>();

    public ObservableCollection<ImportColumnViewModel> Columns { get; } = new();

    /// <summary>The data lines, under the header row.</summary>
    public ObservableCollection<IReadOnlyList<string>> PreviewRows { get; } = new();

    public ObservableCollection<ValidationIssue> Issues { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFile))]
    private string? filePath;

    [ObservableProperty]
    private string fileSummary = "No file chosen.";

    [ObservableProperty]
    private string mappingHint = string.Empty;

    [ObservableProperty]
    private string resultSummary = string.Empty;

    /// <summary>
    /// The chosen coordinate reference system, by name, or “Not set”. The CRS
    /// ships no transformation engine, so choosing one records the assumption
    /// rather than reprojecting the points — the survey is the source of truth.
    /// </summary>
    [ObservableProperty]
    private string coordinateSystem = "Not set";

    /// <summary>
    /// Whether the imported points are joined in file order into a boundary.
    /// Off for a file of unrelated features — point data, a grid, control.
    /// </summary>
    [ObservableProperty]
    private bool connectInFileOrder = true;

    /// <summary>Annotate each leg with its bearing and length.</summary>
    [ObservableProperty]
    private bool annotateLegs = true;

    public bool HasFile => preview is not null;

    public bool HasIssues => Issues.Count > 0;

    /// <summary>
    /// Needs all three: a file, every role assigned, and an import that produced at least one
    /// point.
    /// </summary>
    public bool CanImport => HasFile && mapping.IsComplete && importedPoints.Count > 0;

    /// <summary>The imported points, ready to be added to a survey.</summary>
    public IReadOnlyList<SurveyPoint> Points => importedPoints;

    /// <summary>
    /// The CRS choices the wizard offers: the regional systems the program
    /// is built around, plus a few global ones. Resolved by name from the
    /// registry, so the label is always the system's own.
    /// </summary>
    public static IReadOnlyList<string> KnownCoordinateSystems { get; } =
        new[] { "Not set" }
            .Concat(new[]
            {
                "EPSG:26391", "EPSG:26392", "EPSG:26393",
                "EPSG:26331", "EPSG:26332",
                "EPSG:32631", "EPSG:32632", "EPSG:32633",
                "EPSG:4326", "EPSG:4263",
            }.Select(code => DalveDex.CRS.CrsRegistry.Default.Find(code).Name))
            .ToList();

    /// <summary>Reads <paramref name="path"/> and fills the wizard in.</summary>
    public string? Load(string path)
    {
        // Only bad input throws; read and format failures come back as a message instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        try
        {
            preview = CoordinateImporter.Preview(path);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // These three are the expected ways a chosen file fails to read; the message goes back
            // to the caller and the wizard state is left as it was.
            return exception.Message;
        }

        FilePath = path;
        // Starts from the mapping the preview inferred, so a file with recognisable headers
        // arrives already mapped.
        mapping = preview.Mapping;
        FileSummary = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            "{0} — {1} rows, {2} columns, separated by {3}.",
            Path.GetFileName(path), preview.TotalRows, preview.Headers.Count,
            DescribeDelimiter(preview.Delimiter));

        BuildColumns();
        Refresh();
        return null;
    }

    [RelayCommand]
    private void SwapCoordinateOrder()
    {
        mapping.SwapEastingAndNorthing();
        SyncColumnRoles();
        Refresh();
    }

    private void BuildColumns()
    {
        Columns.Clear();
        if (preview is null)
            return;

        for (int i = 0; i < preview.Headers.Count; i++)
        {
            // Copied per iteration so the sample lambda captures this column's index.
            int index = i;
            // Up to three non-blank samples from the first rows; a row shorter than the header
            // counts as blank here rather than throwing.
            string sample = string.Join(", ",
                preview.Rows.Take(3).Select(row => index < row.Fields.Count ? row.Fields[index] : string.Empty)
                            .Where(value => !string.IsNullOrWhiteSpace(value)));

            Columns.Add(new ImportColumnViewModel(index, preview.Headers[i], sample,
                                                  mapping.RoleOf(index), OnColumnRoleChanged));
        }
    }

    /// <summary>
    /// A column's role changed in the UI. Because each role takes exactly one
    /// column, this clears whichever column the new role had before and points
    /// the mapping — and every other row — back at itself.
    /// </summary>
    private void OnColumnRoleChanged(ImportColumnViewModel changed)
    {
        if (suppressRoleSync)
            return;

        // Rebuilt from scratch so a role moved off a column leaves nothing stale; the header-row
        // flag is the one setting carried over.
        var rebuilt = new ColumnMapping { HasHeaderRow = mapping.HasHeaderRow };

        foreach (var column in Columns)
        {
            if (!ReferenceEquals(column, changed))
                rebuilt.Assign(column.Role, column.Index);
        }
        // Assigned after every other column, so if two columns claim the same role, the one just
        // edited keeps it and the other loses it.
        rebuilt.Assign(changed.Role, changed.Index); // last, so it wins

        mapping = rebuilt;
        // Writes the rebuilt mapping back to every row, so the column that lost its role shows
        // that in the UI.
        SyncColumnRoles();
        Refresh();
    }

    private void SyncColumnRoles()
    {
        suppressRoleSync = true;
        try
        {
            foreach (var column in Columns)
            {
                var role = mapping.RoleOf(column.Index);
                // Only differing roles are written, to avoid needless change notifications.
                if (column.Role != role)
                    column.Role = role;
            }
        }
        finally
        {
            // Reset in finally so one exception during the write-back cannot leave role changes
            // ignored for good.
            suppressRoleSync = false;
        }
    }

    private void Refresh()
    {
        PreviewRows.Clear();
        if (preview is not null)
        {
            foreach (var row in preview.Rows)
                PreviewRows.Add(row.Fields);
        }

        MappingHint = mapping.DescribeGap() ?? string.Empty;
        Issues.Clear();
        // Cleared before any early return, so CanImport never reports points from an earlier
        // mapping.
        importedPoints = Array.Empty<SurveyPoint>();

        if (preview is null || !mapping.IsComplete)
        {
            ResultSummary = string.Empty;
            NotifyState();
            return;
        }

        ImportResult result;
        try
        {
            // Runs the full import on every refresh, so the issues and summary shown are the ones
            // the real import would produce.
            result = CoordinateImporter.Import(preview.Path, mapping, preview.Delimiter);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            // A read or mapping failure becomes one error issue, and no points are kept.
            Issues.Add(new ValidationIssue(IssueSeverity.Error, exception.Message));
            ResultSummary = string.Empty;
            NotifyState();
            return;
        }

        importedPoints = result.Points;
        foreach (var issue in result.Report.Issues)
            Issues.Add(issue);

        ResultSummary = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            "{0} points ready. {1} errors, {2} warnings.",
            result.Points.Count, result.Report.ErrorCount, result.Report.WarningCount);

        NotifyState();
    }

    private void NotifyState()
    {
        // These are computed properties that the generator does not notify for, so they are raised
        // by hand after each refresh.
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(HasIssues));
        OnPropertyChanged(nameof(HasFile));
    }

    private static string DescribeDelimiter(char delimiter) => delimiter switch
    {
        ','  => "commas",
        ';'  => "semicolons",
        '\t' => "tabs",
        '|'  => "pipes",
        ' '  => "spaces",
        _    => $"'{delimiter}'",
    };
}
