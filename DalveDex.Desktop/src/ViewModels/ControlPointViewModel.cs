using System.Globalization;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Data.Import;
using DalveDex.Geometry;
using DalveDex.Survey.Control;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// The editable content of a control point: its identifier, its position
/// and the description entered in the field. The order and the monument are
/// free text; the control vocabulary suggests the usual ones without
/// enforcing them.
/// </summary>
public sealed partial class ControlPointViewModel : ObservableObject
{
    /// <summary>
    /// Fields are assigned directly rather than through the generated properties, so the change
    /// hooks and Validate do not run while the dialog is being opened.
    /// </summary>
    public ControlPointViewModel(Coordinate position, string coordinateSystem, string suggestedId, Func<string, bool> isIdentifierTaken)
    {
        ArgumentNullException.ThrowIfNull(isIdentifierTaken);
        this.isIdentifierTaken = isIdentifierTaken;
        this.controlId = suggestedId;
        this.easting = position.Easting.ToString("F3", CultureInfo.CurrentCulture);
        this.northing = position.Northing.ToString("F3", CultureInfo.CurrentCulture);
        // A station with no elevation gets empty text, which validation accepts as "not levelled".
        this.elevation = position.Elevation?.ToString("F3", CultureInfo.CurrentCulture) ?? string.Empty;
        this.coordinateSystem = coordinateSystem;
    }

    /// <summary>Opens the editor on an existing station.</summary>
    public ControlPointViewModel(ControlPoint station, Func<string, bool> isIdentifierTaken)
        : this(station.Position, station.CoordinateSystem, station.Id, isIdentifierTaken)
    {
        // The descriptive fields below have no change hooks, so setting them does not trigger
        // validation.
        IsExisting = true;
        OriginalId = station.Id;
        Description = station.Description;
        Order = station.Order;
        Monument = station.Monument;
        Source = station.Source;
        Notes = station.Notes;
        // Only the DateTime part is kept; Build re-attaches a zero offset when it saves.
        ObservationDate = station.ObservationDate?.DateTime;
    }

    private readonly Func<string, bool> isIdentifierTaken;

    [ObservableProperty]
    private string controlId;

    [ObservableProperty]
    private string easting;

    [ObservableProperty]
    private string northing;

    [ObservableProperty]
    private string elevation;

    [ObservableProperty]
    private string coordinateSystem;

    [ObservableProperty]
    private string description = string.Empty;

    [ObservableProperty]
    private string order = string.Empty;

    [ObservableProperty]
    private string monument = string.Empty;

    [ObservableProperty]
    private string source = string.Empty;

    [ObservableProperty]
    private string notes = string.Empty;

    [ObservableProperty]
    private DateTime? observationDate;

    [ObservableProperty]
    private string validationMessage = string.Empty;

    /// <summary>True when this is an existing station being edited rather than a new one.</summary>
    public bool IsExisting { get; }

    /// <summary>The identifier the station was opened under, which an edit may not share with another station.</summary>
    public string? OriginalId { get; }

    /// <summary>The heading the dialog shows.</summary>
    public string DialogTitle => IsExisting ? "Edit control point" : "Add control point";

    /// <summary>The orders a station sheet uses, for picking while typing.</summary>
    public static IReadOnlyList<string> Orders => ControlVocabulary.Orders;

    /// <summary>The monuments a station sheet uses, for picking while typing.</summary>
    public static IReadOnlyList<string> Monuments => ControlVocabulary.Monuments;

    /// <summary>The sources a station sheet usually gives.</summary>
    public static IReadOnlyList<string> Sources => ControlVocabulary.Sources;

    /// <summary>The coordinate systems the addition may name.</summary>
    public static IReadOnlyList<string> CoordinateSystems => ImportWizardViewModel.KnownCoordinateSystems;

    /// <summary>True when the dialog has something to report.</summary>
    public bool HasValidationMessage => ValidationMessage.Length > 0;

    /// <summary>The control point the dialog describes, or null while it is incomplete.</summary>
    public ControlPoint? Build()
    {
        if (!Validate())
        {
            return null;
        }

        // Empty or unparsable elevation text becomes null, so the built station has no height.
        double? elevation = TryParse(Elevation, out double height) ? height : null;
        return new ControlPoint
        {
            Id = ControlId.Trim(),
            Position = new Coordinate(Parse(Easting), Parse(Northing), elevation),
            CoordinateSystem = CoordinateSystem,
            Description = Description.Trim(),
            Order = Order.Trim(),
            Monument = Monument.Trim(),
            Source = Source.Trim(),
            Notes = Notes.Trim(),
            ObservationDate = ObservationDate is DateTime date ? new DateTimeOffset(date, TimeSpan.Zero) : null,
        };
    }

    /// <summary>Checks the dialog, and reports what is wrong for the dialog to show.</summary>
    public bool Validate()
    {
        string message = FirstProblem();
        ValidationMessage = message;
        // HasValidationMessage is computed from ValidationMessage, so its change has to be
        // announced by hand.
        OnPropertyChanged(nameof(HasValidationMessage));
        return message.Length == 0;
    }

    private string FirstProblem()
    {
        // Checks run in order and only the first failure is reported. The identifier is checked
        // before the coordinates.
        if (string.IsNullOrWhiteSpace(ControlId))
        {
            return "A control point needs an identifier.";
        }

        // The comparison ignores case. Changing only the case of an existing station's identifier
        // therefore skips the uniqueness check. For a new point OriginalId is null, so this is
        // always true.
        bool renamed = !string.Equals(ControlId.Trim(), OriginalId, StringComparison.OrdinalIgnoreCase);
        // An existing station keeping its identifier is not checked, so it is not reported as
        // clashing with itself.
        if ((!IsExisting || renamed) && isIdentifierTaken(ControlId.Trim()))
        {
            return $"There is already a control point called {ControlId.Trim()}.";
        }

        if (!TryParse(Easting, out _))
        {
            return "The easting is not a number.";
        }

        if (!TryParse(Northing, out _))
        {
            return "The northing is not a number.";
        }

        if (!string.IsNullOrWhiteSpace(Elevation) && !TryParse(Elevation, out _))
        {
            return "The elevation is not a number. Leave it empty if the station is not levelled.";
        }

        return string.Empty;
    }

    private static bool TryParse(string? text, out double value) =>
        CoordinateImporter.TryParseNumber(text, out value);

    /// <summary>
    /// Build only calls this after Validate has passed, so easting and northing never fall back to
    /// zero here.
    /// </summary>
    private static double Parse(string? text) =>
        TryParse(text, out double value) ? value : 0d;

    /// <summary>
    /// Only the identifier and the three coordinates revalidate on every edit, which keeps the
    /// message current while typing.
    /// </summary>
    partial void OnControlIdChanged(string value) => Validate();

    partial void OnEastingChanged(string value) => Validate();

    partial void OnNorthingChanged(string value) => Validate();

    partial void OnElevationChanged(string value) => Validate();
}
