/*
 * Turns a ParcelInfo into validated survey content under the Nigerian boundary-plan template, with
 * its resolved CRS, boundary ring and formatted areas. Create is the only entry point. It rejects
 * fewer than three points, or content without a boundary, before the private constructor runs.
 */
using System.Globalization;
using DalveDex.Core.Precision;
using DalveDex.Geometry;
using DalveDex.Layout;
using DalveDex.Rendering;

namespace DalveDex.Export.Reports;

/// The measurements behind a report, derived once from <see cref="ParcelInfo"/>.
public sealed class ParcelData
{
    /// <summary>
    /// This is exactly 0.3048 squared. Dividing square metres by it gives square feet, for example
    /// 1000 m² becomes 10,763.91 ft².
    /// </summary>
    public const double SquareMetresPerSquareFoot = 0.09290304;

    private ParcelData(ParcelInfo info, PlanSurveyContent content)
    {
        this.Info = info;
        this.Content = content;
        this.Crs = ParcelCrs.From(info.CoordinateSystem);
        var ring = new System.Collections.Generic.List<Coordinate>();
        // The ring takes the positions from the built content's points, in their order, not from
        // info.Points.
        ring.AddRange(content.Points.Select(p => p.Position));
        this.Ring = ring.AsReadOnly();
    }

    public ParcelInfo Info { get; }
    public PlanSurveyContent Content { get; }
    public ParcelCrs Crs { get; }
    public IReadOnlyList<Coordinate> Ring { get; }

    public static PrecisionRule Rule => DalveDex.Core.Precision.PrecisionPolicy.Default.For(PrecisionScope.Report);

    public static ParcelData Create(ParcelInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (info.Points.Count < 3) throw new InvalidOperationException("A parcel needs at least three boundary points.");
        PlanSurveyContent content = PlanSurveyContent.Create(info.Points, SurveyPlanTemplate.NigerianBoundaryPlan, PrecisionPolicy.Default);
        if (!content.HasBoundary) throw new InvalidOperationException("The points do not form a boundary.");
        return new ParcelData(info, content);
    }

    /// <summary>
    /// Formats with invariant-culture grouping, so N(1234.5, 2) gives "1,234.50".
    /// </summary>
    public static string N(double value, int decimals) => value.ToString("N" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    public (string Sqm, string Sqft, string Acre, string Ha) AreaTexts()
    {
        double sqm = Content.Area.SquareMetres;
        // Square metres show at least two decimals. A rule of 0 still gives 2, and a rule of 3
        // gives 3.
        return (N(sqm, Math.Max(2, Rule.Areas)) + " m²",
            N(sqm / SquareMetresPerSquareFoot, 2) + " ft²",
            N(Content.Area.Acres, 4) + " acres",
            N(Content.Area.Hectares, 4) + " hectares");
    }
}
