/*
 * Immutable record holding a computed estate layout: WKT geometries, plots, area totals,
 * orientation and an area tolerance.
 */
namespace DalveDex.CAD.Estate;

public sealed record EstateLayout(
    string Crs,
    string BoundaryWkt,
    string RoadsWkt,
    string ReservedWkt,
    EstateOptions Options,
    IReadOnlyList<EstatePlot> Plots,
    double OriginalArea,
    double RoadArea,
    double ReservedArea,
    double AreaDifference,
    double OrientationDegrees)
{
    public string AccessRoadsWkt { get; init; } = string.Empty;

    /// <summary>
    /// Relative tolerance with a 0.001 floor, e.g. an original area of 50,000,000 gives 5, and
    /// anything under 10,000 gives 0.001.
    /// </summary>
    public double AreaTolerance => Math.Max(0.001, OriginalArea * 1e-7);
}
