/*
 * Turns a list of surveyed points, a plan template and a precision policy into preformatted text
 * for a survey plan. Create formats each point's coordinates, then derives legs: three or more
 * points are treated as a closed boundary whose area, perimeter and legs come from SurveyBoundary,
 * exactly two points give one leg from SurveyMath.Inverse, and a single point gives no legs with
 * zero area and perimeter. Each leg goes through MakeLeg, which applies the template's distance
 * and bearing options and falls back to the display precision rule wherever the template leaves a
 * decimal count null.
 */
using DalveDex.Core.Precision;
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Layout;

/// <summary>
/// Easting and northing are already text, written with the display rule's coordinate places in the
/// culture current when Create ran.
/// </summary>
public sealed record CoordinateRow(string PointId, string Easting, string Northing);

public sealed record LegRow(
    string From,
    string To,
    string Bearing,
    string Distance)
{
    /// <summary>Bearing split for the two-line book tabulation.</summary>
    public string BearingDegrees { get; init; } = string.Empty;

    /// <summary>
    /// Stays empty when a bearing has no degree sign after its first character.
    /// </summary>
    public string BearingMinutes { get; init; } = string.Empty;
}

/// <summary>
/// Everything a survey plan shows, formatted to the precision policy once, so
/// the on-screen plan and any print/export of it cannot disagree.
/// </summary>
public sealed record PlanSurveyContent
{
    public required IReadOnlyList<CoordinateRow> Coordinates { get; init; }
    public required IReadOnlyList<LegRow> Legs { get; init; }
    public required Area Area { get; init; }
    public required Distance Perimeter { get; init; }
    public required string AreaText { get; init; }
    public required string PerimeterText { get; init; }
    public required BoundingBox Extent { get; init; }

    /// <summary>The surveyed points, for the drawn plan.</summary>
    public required IReadOnlyList<SurveyPoint> Points { get; init; }

    /// <summary>Closed traverse polygon (three or more points).</summary>
    public required bool HasBoundary { get; init; }

    /// <summary>Additional drawn plan features.</summary>
    public IReadOnlyList<PlanFeature> Features { get; init; } = Array.Empty<PlanFeature>();

    /// <summary>
    /// A null list becomes an empty one, so DrawingExtent can always enumerate Features.
    /// </summary>
    public PlanSurveyContent WithFeatures(IReadOnlyList<PlanFeature> features) =>
        this with { Features = features ?? Array.Empty<PlanFeature>() };

    /// <summary>Everything the drawing must contain, including off-boundary features.</summary>
    public BoundingBox DrawingExtent => Features.Select(f => f.Extent)
        .OfType<BoundingBox>()
        .Aggregate(Extent, (a, b) => a.Union(b));

    public static PlanSurveyContent Create(
        IReadOnlyList<SurveyPoint> points,
        SurveyPlanTemplate template,
        PrecisionPolicy precision)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(precision);
        // A single point passes this check and produces a plan with no legs and no boundary.
        if (points.Count == 0) throw new ArgumentException("A plan needs at least one surveyed point.", nameof(points));

        // Only the Display scope is read; every decimal count below comes from this rule unless
        // the template overrides it.
        var rule = precision.For(PrecisionScope.Display);
        // Captured once so every formatted value in this content uses the same culture.
        var culture = System.Globalization.CultureInfo.CurrentCulture;

        var coordinates = points
            .Select(p => new CoordinateRow(
                p.Id,
                p.Position.Easting.ToString($"F{rule.Coordinates}", culture),
                p.Position.Northing.ToString($"F{rule.Coordinates}", culture)))
            .ToList();

        // HasBoundary is set from this same test, so it is true exactly when area and perimeter
        // were computed.
        var isClosedPolygon = points.Count >= 3;
        var legs = new List<LegRow>();
        var area = Area.Zero;
        var perimeter = Distance.Zero;

        if (isClosedPolygon)
        {
            var boundary = new SurveyBoundary(points);
            area = boundary.Area;
            perimeter = boundary.Perimeter;

            foreach (var leg in boundary.Legs())
            {
                legs.Add(MakeLeg(leg.From.Id, leg.To.Id, leg.Bearing, leg.Distance, template, rule, culture));
            }
        }
        else if (points.Count == 2)
        {
            // Bearing and distance run from the first point to the second.
            var (bearing, distance) = SurveyMath.Inverse(points[0].Position, points[1].Position);
            legs.Add(MakeLeg(points[0].Id, points[1].Id, bearing, distance, template, rule, culture));
        }

        // A non-blank AreaSuffix wins: the area is written in square metres with fixed-point
        // format and no group separators, and AreaUnit is ignored.
        var areaText = !string.IsNullOrWhiteSpace(template.AreaSuffix)
            ? $"{area.SquareMetres.ToString($"F{template.AreaDecimals ?? rule.Areas}", culture)} {template.AreaSuffix}"
            : FormatArea(area, template.AreaUnit, template.AreaDecimals ?? rule.Areas, culture);

        return new PlanSurveyContent
        {
            Coordinates = coordinates,
            Legs = legs,
            Area = area,
            Perimeter = perimeter,
            AreaText = areaText,
            PerimeterText = $"{perimeter.Metres.ToString($"F{rule.Distances}", culture)} m",
            Extent = BoundingBox.FromCoordinates(points.Select(p => p.Position)),
            Points = points,
            HasBoundary = isClosedPolygon,
        };
    }

    /// <summary>
    /// One leg bearing, written in the requested notation with the given
    /// number of seconds places.
    /// </summary>
    public static string FormatBearing(
        Bearing bearing,
        BearingFormat format,
        int secondsPlaces,
        IFormatProvider culture) =>
        format switch
        {
            BearingFormat.DecimalDegrees => BearingFormatter.ToDecimalDegrees(bearing, 4, culture),
            BearingFormat.Quadrantal => BearingFormatter.ToQuadrantal(bearing, secondsPlaces, culture),
            _ => BearingFormatter.ToDms(bearing, secondsPlaces, culture),
        };

    /// <summary>
    /// Builds one leg row holding the full bearing text plus the split degree and minute parts used
    /// by the two-line tabulation.
    /// </summary>
    private static LegRow MakeLeg(
        string from,
        string to,
        Bearing bearing,
        Distance distance,
        SurveyPlanTemplate template,
        PrecisionRule rule,
        IFormatProvider culture)
    {
        // The suffix is appended with no space; in an en-US culture, 12.3456 m with two decimals
        // and suffix "m" gives "12.35m".
        var distanceText = $"{distance.Metres.ToString($"F{template.DistanceDecimals ?? rule.Distances}", culture)}{template.DistanceSuffix}";

        // Minutes resolution ignores BearingFormat and the rule's seconds places entirely.
        if (template.BearingResolution == BearingResolution.Minutes)
        {
            // Book tabulation: degrees and minutes only, split onto their own rows.
            var (degrees, minutes) = RoundToMinutes(bearing);
            var deg = $"{degrees.ToString(culture)}°";
            // Minutes are padded to two digits, so 45 degrees 7 minutes reads "45° 07'".
            var min = $"{minutes.ToString("00", culture)}'";
            return new LegRow(from, to, $"{deg} {min}", distanceText)
            {
                BearingDegrees = deg,
                BearingMinutes = min,
            };
        }

        var fullBearing = FormatBearing(bearing, template.BearingFormat, rule.BearingSeconds, culture);
        // The split happens at the first degree sign: a text such as "123° 45' 06"" gives degrees
        // "123°" and minutes "45' 06"". If the sign is absent or at index 0, the whole text goes
        // into the degrees part.
        var separator = fullBearing.IndexOf('°', StringComparison.Ordinal);
        return new LegRow(from, to, fullBearing, distanceText)
        {
            BearingDegrees = separator > 0 ? fullBearing[..(separator + 1)] : fullBearing,
            BearingMinutes = separator > 0 ? fullBearing[(separator + 1)..].Trim() : string.Empty,
        };
    }

    /// <summary>Round a bearing to whole degrees and minutes.</summary>
    public static (int Degrees, int Minutes) RoundToMinutes(Bearing bearing) =>
        Survey.Control.BearingText.ToMinutes(bearing);

    /// <summary>
    /// Hectares and acres always show at least four decimals, whatever is requested, and the N
    /// format adds group separators; with places 2, 12345.6 m² gives "1.2346 ha".
    /// </summary>
    public static string FormatArea(Area area, AreaUnit unit, int places, IFormatProvider culture) =>
        unit switch
        {
            AreaUnit.Hectares => $"{area.Hectares.ToString($"N{Math.Max(places, 4)}", culture)} ha",
            AreaUnit.Acres => $"{area.Acres.ToString($"N{Math.Max(places, 4)}", culture)} acres",
            _ => $"{area.SquareMetres.ToString($"N{places}", culture)} m²",
        };
}
