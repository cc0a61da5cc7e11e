namespace DalveDex.Layout;

using System.Globalization;
using DalveDex.Core.Precision;
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;

/// <summary>
/// Everything one rendering of the site traverse network needs: the station
/// schedule table and the three overlay layers drawn on the plan.
/// </summary>
public sealed record PlanControlContent
{
    /// <summary>The station schedule, one row per station.</summary>
    public required IReadOnlyList<ControlRow> Schedule { get; init; }

    /// <summary>Every station, at its surveyed position.</summary>
    public required IReadOnlyList<ControlPoint> Stations { get; init; }

    /// <summary>The traverse legs between stations.</summary>
    public required IReadOnlyList<ControlConnection> Links { get; init; }

    /// <summary>The tie lines between the survey points and the network.</summary>
    public required IReadOnlyList<ControlConnection> Ties { get; init; }

    /// <summary>The extent of the network, or <see langword="null"/> when it is empty.</summary>
    public required BoundingBox? Extent { get; init; }

    /// <summary>True when there is a network to draw.</summary>
    public bool HasControl => Stations.Count > 0;

    /// <summary>The empty content, for a job with no control network.</summary>
    public static PlanControlContent Empty { get; } = new()
    {
        Schedule = Array.Empty<ControlRow>(),
        Stations = Array.Empty<ControlPoint>(),
        Links = Array.Empty<ControlConnection>(),
        Ties = Array.Empty<ControlConnection>(),
        Extent = null,
    };

    /// <summary>
    /// Builds the content from a resolved <see cref="ControlNetwork"/>, under the
    /// run's precision policy: the schedule's numeric cells use the policy's
    /// <c>Control</c> scope decimals.
    /// </summary>
    public static PlanControlContent Create(
        ControlNetwork network,
        IReadOnlyList<SurveyPoint> surveyPoints,
        PrecisionPolicy precision)
    {
        // All three arguments are checked up front, so an empty network with a null survey point
        // list still throws.
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(surveyPoints);
        ArgumentNullException.ThrowIfNull(precision);

        // An empty network returns the shared Empty instance, whose Extent is null and whose
        // HasControl is false, before the precision policy is consulted.
        if (network.IsEmpty)
        {
            return Empty;
        }

        var rule = precision.For(PrecisionScope.Display);
        // The cells are formatted in the current culture, so the decimal separator follows the
        // machine running the job.
        var culture = CultureInfo.CurrentCulture;

        // Every coordinate cell, elevation included, uses the Control scope's Coordinates
        // decimals, so with 3 an easting of 512345.6789 prints as "512345.679".
        var rows = network.Points.Select(station => new ControlRow(
            Id: station.Id,
            Easting: station.Position.Easting.ToString($"F{rule.Coordinates}", culture),
            Northing: station.Position.Northing.ToString($"F{rule.Coordinates}", culture),
            Elevation: station.Position.Elevation is double elevation
                ? elevation.ToString($"F{rule.Coordinates}", culture)
                : "—",
            Order: station.Order)).ToList();

        // Stations keeps the network's own point list, in the same order as the schedule rows.
        return new PlanControlContent
        {
            Schedule = rows,
            Stations = network.Points,
            Links = network.LinkGeometry(),
            Ties = network.TieGeometry(surveyPoints),
            Extent = network.Extent(),
        };
    }
}
