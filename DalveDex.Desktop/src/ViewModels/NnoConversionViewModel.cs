/*
 * Converts northing and easting text, in feet or metres, to UTM through NigeriaNationalOrigin each
 * time the unit or either figure changes, and copies each successful result through the injected
 * copy delegate. Picking a station from CfaChoices fills the unit and both figures from
 * CfaStations and sets a note on where they came from. Editing the figures away from that
 * station's values clears the selection and the note. The fillingStation flag, shared between the
 * station setter and ClearCfaIfEdited, keeps the setter's own writes from counting as edits.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.CRS;

namespace DalveDex.Desktop.ViewModels;

/// <summary>Converts a position in the NNO grid to UTM.</summary>
public sealed partial class NnoConversionViewModel : ObservableObject
{
    /// <summary>Stations whose position appears in the record book.</summary>
    public static IReadOnlyList<string> CfaChoices { get; } = new List<string>(
        CfaStations.All.Select(s => s.Name));

    /// <summary>
    /// Receives the EastingNorthingText of each result; an ExternalException it throws is caught in
    /// CopyCurrent.
    /// </summary>
    private readonly Action<string> copy;
    private string? cfaSelection;
    /// <summary>
    /// True only while the CfaSelection setter writes Unit, Northing and Easting, so
    /// ClearCfaIfEdited ignores those writes.
    /// </summary>
    private bool fillingStation;

    public NnoConversionViewModel(Action<string> copy)
    {
        ArgumentNullException.ThrowIfNull(copy);
        this.copy = copy;
    }

    public static IReadOnlyList<NnoUnit> Units { get; } = new[] { NnoUnit.Feet, NnoUnit.Metres };

    public static IReadOnlyList<string> UnitNames { get; } = new[] { "Feet", "Metres" };

    [ObservableProperty]
    private NnoUnit unit = NnoUnit.Feet;

    [ObservableProperty]
    private string northing = string.Empty;

    [ObservableProperty]
    private string easting = string.Empty;

    public string CfaSelection
    {
        get => cfaSelection!;
        set
        {
            // A null or repeated value does nothing, so picking the same station again does not
            // refill edited fields.
            if (value is null || value == cfaSelection)
            {
                return;
            }
            cfaSelection = value;

            var station = CfaStations.All.FirstOrDefault(s => s.Name == value);
            if (station is not null)
            {
                fillingStation = true;
                try
                {
                    // Each assignment runs Recalculate, so a conversion may run after Northing
                    // changes and before Easting does. The final run, after Easting is set, sees
                    // both figures. Formatting with F2 in the invariant culture gives
                    // ClearCfaIfEdited the exact text to compare against.
                    Unit = NnoUnit.Feet;
                    Northing = station.NorthingFeet.ToString("F2", CultureInfo.InvariantCulture);
                    Easting = station.EastingFeet.ToString("F2", CultureInfo.InvariantCulture);
                }
                finally
                {
                    fillingStation = false;
                }

                CfaNote = station.CrossChecked
                    ? $"{station.Name}: from the register scan, cross-checked against the record-book workbook."
                    : $"{station.Name}: transcribed from the handwritten register scan; not cross-checked. Confirm it against your source.";
                OnPropertyChanged(nameof(CfaNote));
            }
            // Raised even when no station has this name; in that case the fields and note are left
            // as they were.
            OnPropertyChanged();
        }
    }

    /// <summary>Where the current figures came from.</summary>
    public string CfaNote { get; private set; } = string.Empty;

    /// <summary>The Feet/Metres choice as a string.</summary>
    public string UnitName
    {
        get => Unit == NnoUnit.Feet ? "Feet" : "Metres";
        // Any value other than exactly "Metres" gives Feet, so "metres" selects Feet.
        set => Unit = string.Equals(value, "Metres", StringComparison.Ordinal) ? NnoUnit.Metres : NnoUnit.Feet;
    }

    [ObservableProperty]
    private string utmNorthing = string.Empty;

    [ObservableProperty]
    private string utmEasting = string.Empty;

    [ObservableProperty]
    private string nnoMetresText = string.Empty;

    [ObservableProperty]
    private string message = string.Empty;

    /// <summary>What has been copied, or why it could not be.</summary>
    [ObservableProperty]
    private string copied = string.Empty;

    public NnoUtm? Result { get; private set; }

    /// <summary>The converted position's easting and northing text, or empty.</summary>
    public string EastingNorthing => Result?.EastingNorthingText ?? string.Empty;

    /// <summary>
    /// Returns false when there is no result or the clipboard is busy.
    /// </summary>
    public bool CopyResult() => CopyCurrent();

    /// <summary>
    /// UnitName is derived from Unit, so its change is raised here.
    /// </summary>
    partial void OnUnitChanged(NnoUnit value)
    {
        OnPropertyChanged(nameof(UnitName));
        Recalculate();
    }

    partial void OnNorthingChanged(string value)
    {
        ClearCfaIfEdited();
        Recalculate();
    }

    partial void OnEastingChanged(string value)
    {
        ClearCfaIfEdited();
        Recalculate();
    }

    private void ClearCfaIfEdited()
    {
        if (fillingStation || cfaSelection is not { } name)
        {
            return;
        }

        var station = CfaStations.All.FirstOrDefault(s => s.Name == name);
        if (station is null)
        {
            return;
        }

        // The comparison is textual, so typing "1000" where the station gives "1000.00" counts as
        // an edit and clears the selection.
        var stillStation =
            Northing == station.NorthingFeet.ToString("F2", CultureInfo.InvariantCulture)
            && Easting == station.EastingFeet.ToString("F2", CultureInfo.InvariantCulture)
            && Unit == NnoUnit.Feet;
        if (!stillStation)
        {
            cfaSelection = null;
            CfaNote = string.Empty;
            OnPropertyChanged(nameof(CfaSelection));
            OnPropertyChanged(nameof(CfaNote));
        }
    }

    private void Recalculate()
    {
        // Earlier outputs are cleared first, so a failed or empty input leaves no stale figures.
        Result = null;
        UtmNorthing = UtmEasting = NnoMetresText = string.Empty;
        Copied = string.Empty;

        var noNorthing = string.IsNullOrWhiteSpace(Northing);
        var noEasting = string.IsNullOrWhiteSpace(Easting);
        // Both figures are parsed before checking. An unreadable figure is reported before a
        // missing one: northing "abc" with a blank easting gives "The northing is not a number."
        var northingRead = NigeriaNationalOrigin.TryParse(Northing, out var north);
        var eastingRead = NigeriaNationalOrigin.TryParse(Easting, out var east);

        if (noNorthing && noEasting)
        {
            Message = string.Empty;
        }
        else if (!noNorthing && !northingRead)
        {
            Message = "The northing is not a number.";
        }
        else if (!noEasting && !eastingRead)
        {
            Message = "The easting is not a number.";
        }
        else if (noNorthing || noEasting)
        {
            Message = noNorthing ? "Enter the northing." : "Enter the easting.";
        }
        else
        {
            try
            {
                // An ArgumentOutOfRangeException from this call is reported below as a value too
                // large.
                var utm = NigeriaNationalOrigin.ToUtm(north, east, Unit);
                Result = utm;
                UtmNorthing = utm.Northing.ToString("F3", CultureInfo.InvariantCulture);
                UtmEasting = utm.Easting.ToString("F3", CultureInfo.InvariantCulture);
                NnoMetresText = string.Create(CultureInfo.InvariantCulture,
                    $"{utm.NnoEastingMetres:F3},{utm.NnoNorthingMetres:F3}");
                Message = string.Empty;
                // Every successful recalculation copies at once, so typing copies each valid
                // intermediate result.
                CopyCurrent();
            }
            catch (ArgumentOutOfRangeException)
            {
                Message = "That value is too large to be an NNO coordinate.";
            }
        }

        // Result and EastingNorthing are not generated properties, so their changes are raised
        // here on every path.
        OnPropertyChanged(nameof(Result));
        OnPropertyChanged(nameof(EastingNorthing));
    }

    private bool CopyCurrent()
    {
        if (Result is not { } result)
        {
            return false;
        }

        try
        {
            copy(result.EastingNorthingText);
            Copied = "Copied to the clipboard: " + result.EastingNorthingText;
            return true;
        }
        catch (ExternalException)
        {
            // The message points to the Copy button, which retries through CopyResult.
            Copied = "The clipboard is busy; press Copy to try again.";
            return false;
        }
    }
}
