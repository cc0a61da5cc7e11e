using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Survey.Control;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// A control point as the list shows it, with whether the network knows
/// about it and whether it is marked as a callout.
/// </summary>
public sealed partial class ControlStationRow : ObservableObject
{
    public ControlStationRow(ControlPoint station)
    {
        ArgumentNullException.ThrowIfNull(station);
        Id = station.Id;
        // The invariant culture fixes the decimal point whatever the user's locale, e.g. 1234.5
        // and 987 give "E 1234.500  N 987.000".
        Coordinates = string.Create(
            CultureInfo.InvariantCulture,
            $"E {station.Position.Easting:F3}  N {station.Position.Northing:F3}");
    }

    /// <summary>The station's identifier.</summary>
    public string Id { get; }

    /// <summary>Its position, for telling stations of the same name apart.</summary>
    public string Coordinates { get; }

    /// <summary>
    /// Not taken from the station. It starts false until it is set after construction, as does
    /// Callout.
    /// </summary>
    [ObservableProperty]
    private bool isKnown;

    [ObservableProperty]
    private bool callout;
}
