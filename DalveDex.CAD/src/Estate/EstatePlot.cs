using NetTopologySuite.Geometries;

namespace DalveDex.CAD.Estate
{
    /// <summary>
    /// Metrics supplied with a generated estate plot outline.
    /// </summary>
    /// <param name="Number">The output sequence number.</param>
    /// <param name="Wkt">The plot geometry in WKT.</param>
    /// <param name="Area">The polygon area.</param>
    /// <param name="Perimeter">The polygon perimeter.</param>
    /// <param name="Frontage">The plot frontage.</param>
    /// <param name="Irregular">
    /// True when the plot is an irregular polygon.
    /// </param>
    /// <param name="HasRoadAccess">
    /// True when the plot has road access.
    /// </param>
    public sealed record EstatePlot(
        int Number,
        string Wkt,
        double Area,
        double Perimeter,
        double Frontage,
        bool Irregular,
        bool HasRoadAccess);
}
