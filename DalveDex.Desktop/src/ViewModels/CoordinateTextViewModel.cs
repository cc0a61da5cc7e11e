/*
 * Pasted or opened text is parsed into one editable row per coordinate line. Every change to Text
 * reruns the parser, rebuilds all rows, reapplies the X/Y swap and refreshes the summary. TryBuild
 * turns the ticked rows back into records and then into survey points. It stops at the first
 * unparsable number or duplicate name, and only validates once both checks pass. The chosen
 * coordinate system is only recorded, as CrsNote tells the user.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveDex.CRS;
using DalveDex.Data.Import;
using DalveDex.Data.Validation;
using DalveDex.Survey;
using Microsoft.Win32;
using System.Globalization;

namespace DalveDex.Desktop.ViewModels;

/// <summary>A coordinate line, shown for review before anything is imported.</summary>
public sealed partial class TextRowViewModel : ObservableObject
{
    /// <summary>
    /// Numbers become invariant round-trip strings so the grid can edit them and TryBuild can parse
    /// them back. A missing Id or coordinate becomes an empty string, and an included row with an
    /// empty X or Y blocks TryBuild.
    /// </summary>
    public TextRowViewModel(TextCoordinateRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        Line = record.LineNumber;
        RawLine = record.RawLine.Trim();
        include = record.IncludedByDefault;
        name = record.Id ?? string.Empty;
        x = Format(record.X);
        y = Format(record.Y);
        z = Format(record.Z);
        Status = record.Status;
        Message = record.Message;
    }

    public int Line { get; }
    public string RawLine { get; }
    public TextRecordStatus Status { get; }
    /// <summary>
    /// Any status other than Valid or CheckThis shows as "Review".
    /// </summary>
    public string StatusText => Status switch
    {
        TextRecordStatus.Valid => "Valid", TextRecordStatus.CheckThis => "Check", _ => "Review",
    };
    public string Message { get; }

    [ObservableProperty] private bool include;
    [ObservableProperty] private string name;
    [ObservableProperty] private string x;
    [ObservableProperty] private string y;
    [ObservableProperty] private string z;

    /// <summary>
    /// "R" keeps the text parseable back to the same double, and invariant culture keeps "." as the
    /// decimal separator that TryNumber expects.
    /// </summary>
    private static string Format(double? value) =>
        value?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty;
}

/// <summary>
/// Text-coordinate import: paste or open a block of numbers and see what each line means.
/// Nothing is imported until the rows are built.
/// </summary>
public sealed partial class CoordinateTextViewModel : ObservableObject
{
    public CoordinateTextViewModel(string projectCrs)
    {
        // A blank or whitespace CRS becomes "Not set", which is then both the initial choice and
        // the first list entry.
        ProjectCrs = string.IsNullOrWhiteSpace(projectCrs) ? "Not set" : projectCrs;
        coordinateSystem = ProjectCrs;
        // The project's system first, then the rest of the catalogue.
        var systems = new List<string>();
        // The case-insensitive Distinct keeps the first spelling, so the project system stays on
        // top and a catalogue entry differing only in case is dropped.
        systems.AddRange(new[] { ProjectCrs }.Concat(ImportWizardViewModel.KnownCoordinateSystems)
                                            .Distinct(StringComparer.OrdinalIgnoreCase));
        CoordinateSystems = [.. systems];
    }

    public string ProjectCrs { get; }

    /// <summary>
    /// The list is replaced rather than changed in place, so ChooseCrs raises the change
    /// notification itself.
    /// </summary>
    public IReadOnlyList<string> CoordinateSystems { get; private set; }

    public ObservableCollection<TextRowViewModel> Rows { get; } = new();

    public IReadOnlyList<SurveyPoint> Points { get; private set; } = Array.Empty<SurveyPoint>();

    public ValidationReport Report { get; private set; } = ValidationReport.Empty;

    [ObservableProperty] private string text = string.Empty;
    [ObservableProperty] private string summary = "Paste coordinates on the left, or open a text file.";
    [ObservableProperty] private bool hasUncertain;
    [ObservableProperty] private bool closingPointDetected;
    /// <summary>
    /// This only has an effect when the parser reported a closing point, because TryBuild passes
    /// both flags together.
    /// </summary>
    [ObservableProperty] private bool treatAsClosure = true;
    [ObservableProperty] private bool swapXy;
    [ObservableProperty] private string coordinateSystem;
    [ObservableProperty] private bool connectBoundary = true;
    [ObservableProperty] private bool annotateLegs = true;
    [ObservableProperty] private string error = string.Empty;

    public static string UncertainMessage =>
        "Some coordinate values could not be confidently interpreted.";

    /// <summary>Where the coordinates are in: the project's CRS, or one picked in the list.</summary>
    public string CrsNote => DalveDex.CRS.CrsRegistry.Default.AreSame(CoordinateSystem, ProjectCrs)
        ? "Project CRS: " + ProjectCrs
        : $"Project CRS is {ProjectCrs}. The imported survey will be recorded as {CoordinateSystem}. "
          + "Coordinates are not transformed.";

    /// <summary>Pick the system the imported coordinates are in, taken from the combo.</summary>
    /// <remarks>
    /// The combo may carry a typed system that is not in the list; it is added to the list
    /// and taken as the choice.
    /// </remarks>
    public void ChooseCrs(string name)
    {
        // The check ignores case, so a typed name differing only in case is not added, but it
        // still becomes the choice with the typed spelling.
        if (!CoordinateSystems.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            CoordinateSystems = [.. CoordinateSystems, name];
            OnPropertyChanged(nameof(CoordinateSystems));
        }
        CoordinateSystem = name;
    }

    /// <summary>
    /// Each text edit rebuilds every row, discarding grid edits, unticked boxes and removed rows.
    /// </summary>
    partial void OnTextChanged(string value) => Reparse();

    /// <summary>Drop rows the user decided not to import.</summary>
    public void Remove(IEnumerable<TextRowViewModel> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Copies the rows first, so passing Rows itself or a view over it does not change the
        // collection while it is being enumerated.
        foreach (var row in rows.ToList()) Rows.Remove(row);
        // With a null result, the ignored-line count and column-order note drop out of the
        // summary.
        UpdateSummary(null);
    }

    public bool TryBuild()
    {
        var records = new List<TextCoordinateRecord>();
        foreach (var row in Rows.Where(r => r.Include))
        {
            if (!TryNumber(row.X, out var x) || !TryNumber(row.Y, out var y))
            {
                Error = $"Line {row.Line}: X and Y must both be numbers. Correct it or untick the row.";
                return false;
            }
            double? z = null;
            if (!string.IsNullOrWhiteSpace(row.Z))
            {
                if (!TryNumber(row.Z, out var parsedZ))
                {
                    Error = $"Line {row.Line}: Z must be a number or empty.";
                    return false;
                }
                z = parsedZ;
            }
            // The row's parsed status and message are not carried over; every rebuilt record is
            // marked Valid with no message.
            records.Add(new TextCoordinateRecord(row.Line, row.RawLine, row.Name, x, y, z,
                TextRecordStatus.Valid, string.Empty));
        }
        if (records.Count == 0)
        {
            Error = "No rows are ticked for import.";
            return false;
        }

        Points = CoordinateTextParser.ToSurveyPoints(records, ClosingPointDetected && TreatAsClosure);
        // Point names must be unique; refuse here rather than pass duplicates on.
        var duplicates = Points.GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                               .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (duplicates.Count > 0)
        {
            Error = "Point names must be unique: " + string.Join(", ", duplicates) +
                    ". Rename them in the grid.";
            return false;
        }
        // Validation runs only after the number and name checks pass, and a successful build
        // clears Error.
        Report = SurveyDataValidator.Validate(Points, null);
        Error = string.Empty;
        return true;
    }

    private void Reparse()
    {
        var result = CoordinateTextParser.Parse(Text);
        Rows.Clear();
        foreach (var record in result.Records)
            Rows.Add(new TextRowViewModel(record));
        // New rows arrive in parsed order, so an active swap is applied again to keep it in effect
        // after reparsing.
        if (SwapXy)
            foreach (var row in Rows) (row.X, row.Y) = (row.Y, row.X);
        HasUncertain = result.HasUncertain;
        ClosingPointDetected = result.ClosingPointDetected;
        UpdateSummary(result);
    }

    private void UpdateSummary(TextParseResult? result)
    {
        var ticked = Rows.Count(r => r.Include);
        // Only a positive count adds text; for example, 3 gives " 3 line(s) without coordinates
        // were ignored.".
        var ignored = result?.IgnoredLineCount is > 0 and var n ? $" {n} line(s) without coordinates were ignored." : string.Empty;
        var order = result?.ColumnOrderNote is { } note ? " " + note : string.Empty;
        // For example, 5 rows with 4 ticked gives "5 coordinate line(s) found, 4 ticked for
        // import.".
        Summary = Rows.Count == 0
            ? "No coordinates found yet."
            : $"{Rows.Count} coordinate line(s) found, {ticked} ticked for import.{ignored}{order}";
        Error = string.Empty;
    }

    partial void OnSwapXyChanged(bool value)
    {
        // Each toggle swaps the current cell text, edits included, so two toggles restore the
        // original columns.
        foreach (var row in Rows) (row.X, row.Y) = (row.Y, row.X);
    }

    /// <summary>
    /// CrsNote is computed, so it needs its own notification when the choice changes.
    /// </summary>
    partial void OnCoordinateSystemChanged(string value) => OnPropertyChanged(nameof(CrsNote));

    /// <summary>
    /// Float with invariant culture accepts signs, a "." decimal point and exponents such as "1e3",
    /// but rejects group separators such as "1,000".
    /// </summary>
    private static bool TryNumber(string text, out double value) =>
        double.TryParse(text.Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);
}
