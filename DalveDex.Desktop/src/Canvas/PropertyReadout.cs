/*
 * Builds the label/value rows that the properties panel shows for selected CAD entities and for
 * measurements still being drawn. Describe picks a builder by entity type, and polygons and
 * polylines also get a separate LEGS group listing every segment. DescribeSelection passes a
 * single entity to Describe and otherwise only counts entities by type. Every number is formatted
 * with the current culture and the display-scope settings of the shared PrecisionPolicy. The CRS
 * name comes from a callback that is called again on each describe, so nothing about it is cached
 * here.
 */
using System.Globalization;
using DalveDex.CAD;
using DalveDex.Core.Precision;
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Desktop.Canvas;

/// <summary>Converts selected geometry into precise, label/value rows for the properties panel.</summary>
public sealed class PropertyReadout
{
    /// <summary>
    /// Each formatter asks this policy for display-scope places on every call, so no place count is
    /// stored in this class.
    /// </summary>
    private readonly PrecisionPolicy precision;
    private readonly Func<string> coordinateSystemName;
    private readonly Func<string, ControlPoint?> controlLookup;

    public PropertyReadout(PrecisionPolicy precision, Func<string> coordinateSystemName, Func<string, ControlPoint?>? controlLookup = null)
    {
        this.precision = precision;
        this.coordinateSystemName = coordinateSystemName;
        // With no lookup supplied, every control id resolves to null, so control points are shown
        // from the entity's own position and the project CRS.
        this.controlLookup = controlLookup ?? (_ => null);
    }

    public IReadOnlyList<PropertyGroup> Describe(CadEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // Switch arms are tested in order, so an entity matching more than one pattern takes the
        // first arm. Unknown types get one group titled with their upper-cased type name and no
        // rows. The polygon and polyline arms spread the lazily yielded legs here, so the iterator
        // runs at once.
        return entity switch
        {
            CadPoint point => [DescribePoint(point)],
            CadControlPoint control => [DescribeControlPoint(control)],
            CadControlConnection connection => [DescribeControlConnection(connection)],
            CadPolygon polygon => [.. new[] { DescribeBoundary(polygon) }, .. DescribeLegs(polygon.Vertices, closed: true)],
            CadPolyline line => [.. new[] { DescribeLine(line) }, .. DescribeLegs(line.Vertices, closed: false)],
            _ => [new PropertyGroup(entity.TypeName.ToUpperInvariant(), [])],
        };
    }

    /// <summary>Properties for several entities at once — a count and the makeup of the selection.</summary>
    public IReadOnlyList<PropertyGroup> DescribeSelection(IReadOnlyList<CadEntity> entities)
    {
        ArgumentNullException.ThrowIfNull(entities);
        // An empty selection yields no groups, and a single entity gets the full per-type readout
        // rather than a count.
        if (entities.Count == 0) return [];
        if (entities.Count == 1) return Describe(entities[0]);

        var byType = new Dictionary<string, int>();
        // GetValueOrDefault gives 0 for a type not seen yet, so its first occurrence stores 1. For
        // types A, A, B the map ends as A=2, B=1.
        foreach (var entity in entities) byType[entity.TypeName] = byType.GetValueOrDefault(entity.TypeName) + 1;

        List<PropertyLine> lines =
        [
            new("Selected", entities.Count.ToString(CultureInfo.CurrentCulture), IsEmphasised: true),
        ];
        // Ordinal sorting keeps the row order independent of culture, with upper-case names
        // sorting before lower-case ones.
        foreach (var (type, count) in byType.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            lines.Add(new PropertyLine(type, count.ToString(CultureInfo.CurrentCulture)));
        }
        return [new PropertyGroup("SELECTION", lines)];
    }

    /// <summary>Readout for a measured distance between two coordinates.</summary>
    public PropertyGroup MeasureDistance(Coordinate from, Coordinate to)
    {
        // Deltas are taken as to minus from, so their signs follow the direction of travel. From
        // E100 to E103 gives ΔE "3.000 m" at three display places.
        var (bearing, distance) = SurveyMath.Inverse(from, to);
        return new PropertyGroup(
            "DISTANCE",
            [
                new PropertyLine("Distance", FormatDistance(distance), IsEmphasised: true),
                new PropertyLine("Bearing", FormatBearing(bearing)),
                new PropertyLine("Reduced", BearingFormatter.ToQuadrantal(bearing, precision.For(PrecisionScope.Display).BearingSeconds, CultureInfo.CurrentCulture)),
                new PropertyLine("ΔE", FormatDelta(to.Easting - from.Easting)),
                new PropertyLine("ΔN", FormatDelta(to.Northing - from.Northing)),
            ]);
    }

    /// <summary>Readout for a polygon being drawn or modified, before it is committed.</summary>
    public PropertyGroup MeasureArea(IReadOnlyList<Coordinate> vertices)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        // Fewer than three vertices cannot enclose an area, so a status group is returned and the
        // area and perimeter maths is never reached.
        if (vertices.Count < 3)
        {
            return new PropertyGroup("AREA", [new PropertyLine("Vertices", vertices.Count.ToString(CultureInfo.CurrentCulture)), new PropertyLine("Status", "Three points are needed to close an area.")]);
        }

        // Hectares below always use four decimals, whatever the precision policy says.
        var area = SurveyMath.PolygonArea(vertices);
        var perimeter = SurveyMath.Perimeter(vertices);
        return new PropertyGroup(
            "AREA",
            [
                new PropertyLine("Area", FormatArea(area), IsEmphasised: true),
                new PropertyLine("Hectares", area.Hectares.ToString("F4", CultureInfo.CurrentCulture)),
                new PropertyLine("Perimeter", FormatDistance(perimeter)),
                new PropertyLine("Vertices", vertices.Count.ToString(CultureInfo.CurrentCulture)),
            ]);
    }

    private PropertyGroup DescribePoint(CadPoint point)
    {
        // The place count comes from the display-scope coordinate setting. At three places an
        // easting of 1234.5 reads "1234.500".
        int places = precision.For(PrecisionScope.Display).Coordinates;
        return new PropertyGroup(
            "POINT",
            [
                new PropertyLine("ID", point.PointId ?? "—", IsEmphasised: true),
                new PropertyLine("Easting", point.Position.Easting.ToString($"F{places}", CultureInfo.CurrentCulture)),
                new PropertyLine("Northing", point.Position.Northing.ToString($"F{places}", CultureInfo.CurrentCulture)),
                new PropertyLine("Elevation", point.Position.Elevation is double elevation ? elevation.ToString($"F{places}", CultureInfo.CurrentCulture) : "Not surveyed"),
                new PropertyLine("Layer", point.LayerName),
                new PropertyLine("CRS", coordinateSystemName()),
            ]);
    }

    private PropertyGroup DescribeControlPoint(CadControlPoint entity)
    {
        int places = precision.For(PrecisionScope.Display).Coordinates;
        // A record from the lookup overrides the entity's position and CRS. When the lookup
        // returns null, the entity's own position and the project CRS are used, and every optional
        // descriptive row is skipped.
        var control = controlLookup(entity.ControlId);
        var position = control?.Position ?? entity.Position;
        List<PropertyLine> lines =
        [
            new PropertyLine("ID", entity.ControlId, IsEmphasised: true),
            new PropertyLine("Easting", position.Easting.ToString($"F{places}", CultureInfo.CurrentCulture)),
            new PropertyLine("Northing", position.Northing.ToString($"F{places}", CultureInfo.CurrentCulture)),
            new PropertyLine("Elevation", position.Elevation is double elevation ? elevation.ToString($"F{places}", CultureInfo.CurrentCulture) : "Not levelled"),
            new PropertyLine("CRS", control?.CoordinateSystem ?? coordinateSystemName()),
        ];
        if (control is not null)
        {
            AddIfPresent(lines, "Description", control.Description);
            AddIfPresent(lines, "Order", control.Order);
            AddIfPresent(lines, "Monument", control.Monument);
            AddIfPresent(lines, "Source", control.Source);
            // The date uses current-culture month names, for example "5 March 2021" in an English
            // culture.
            if (control.ObservationDate is { } observed) lines.Add(new PropertyLine("Observed", observed.ToString("d MMMM yyyy", CultureInfo.CurrentCulture)));
            AddIfPresent(lines, "Notes", control.Notes);
        }
        // Layer is appended after the optional rows, so it always comes last in this group.
        lines.Add(new PropertyLine("Layer", entity.LayerName));
        return new PropertyGroup("CONTROL POINT", lines);
    }

    private PropertyGroup DescribeControlConnection(CadControlConnection connection)
    {
        // IsStationToStation decides both the group title and whether the second row is labelled
        // as a control or a survey point.
        var (bearing, distance) = SurveyMath.Inverse(connection.From, connection.To);
        return new PropertyGroup(
            connection.IsStationToStation ? "CONTROL LINK" : "CONTROL CONNECTION",
            [
                new PropertyLine("Control", connection.FromId, IsEmphasised: true),
                new PropertyLine(connection.IsStationToStation ? "Control" : "Survey point", connection.ToId),
                new PropertyLine("Distance", FormatDistance(distance)),
                new PropertyLine("Bearing", FormatBearing(bearing)),
                new PropertyLine("Reduced", BearingFormatter.ToQuadrantal(bearing, precision.For(PrecisionScope.Display).BearingSeconds, CultureInfo.CurrentCulture)),
                new PropertyLine("CRS", coordinateSystemName()),
            ]);
    }

    private static void AddIfPresent(List<PropertyLine> lines, string label, string? value)
    {
        // Null, empty and whitespace-only values produce no row at all.
        if (!string.IsNullOrWhiteSpace(value)) lines.Add(new PropertyLine(label, value));
    }

    private PropertyGroup DescribeBoundary(CadPolygon polygon)
    {
        return new PropertyGroup(
            "BOUNDARY",
            [
                new PropertyLine("Area", FormatArea(polygon.Area), IsEmphasised: true),
                new PropertyLine("Hectares", polygon.Area.Hectares.ToString("F4", CultureInfo.CurrentCulture)),
                new PropertyLine("Perimeter", FormatDistance(polygon.Perimeter)),
                new PropertyLine("Vertices", polygon.Vertices.Count.ToString(CultureInfo.CurrentCulture)),
                new PropertyLine("Winding", SurveyMath.IsClockwise(polygon.Vertices) ? "Clockwise" : "Anticlockwise"),
                new PropertyLine("Layer", polygon.LayerName),
                new PropertyLine("CRS", coordinateSystemName()),
            ]);
    }

    private PropertyGroup DescribeLine(CadPolyline polyline)
    {
        return new PropertyGroup(
            "POLYLINE",
            [
                new PropertyLine("Length", FormatDistance(polyline.Length), IsEmphasised: true),
                new PropertyLine("Vertices", polyline.Vertices.Count.ToString(CultureInfo.CurrentCulture)),
                new PropertyLine("Layer", polyline.LayerName),
                new PropertyLine("CRS", coordinateSystemName()),
            ]);
    }

    private IEnumerable<PropertyGroup> DescribeLegs(IReadOnlyList<Coordinate> vertices, bool closed)
    {
        // A closed figure adds the leg from the last vertex back to the first. Four vertices give
        // four legs when closed and three when open. An empty list gives zero or minus one
        // segments, so the loop body and its modulo never run.
        int segments = closed ? vertices.Count : vertices.Count - 1;
        List<PropertyLine> legs = [];
        for (int i = 0; i < segments; i++)
        {
            var from = vertices[i];
            // The modulo wraps the final closed leg to vertex 0, so its label for a square reads
            // "4–1".
            var to = vertices[(i + 1) % vertices.Count];
            var (bearing, distance) = SurveyMath.Inverse(from, to);
            legs.Add(new PropertyLine($"{i + 1}–{(i + 1) % vertices.Count + 1}", $"{FormatDistance(distance)}   {FormatBearing(bearing)}"));
        }
        // The LEGS group is yielded even when it has no rows.
        yield return new PropertyGroup("LEGS", legs);
    }

    private string FormatDistance(Distance distance)
    {
        // Uses fixed-point format with the display distance places. At two places, 12.3456 reads
        // "12.35 m".
        return distance.Metres.ToString($"F{precision.For(PrecisionScope.Display).Distances}", CultureInfo.CurrentCulture) + " m";
    }

    private string FormatDelta(double metres)
    {
        return metres.ToString($"F{precision.For(PrecisionScope.Display).Distances}", CultureInfo.CurrentCulture) + " m";
    }

    private string FormatArea(Area area)
    {
        // N format adds group separators, unlike the F format used for distances. At one place,
        // 12345.67 reads "12,345.7 m²" in an English culture.
        return area.SquareMetres.ToString($"N{precision.For(PrecisionScope.Display).Areas}", CultureInfo.CurrentCulture) + " m²";
    }

    private string FormatBearing(Bearing bearing)
    {
        // The number of decimal places on the seconds comes from the display-scope BearingSeconds
        // setting.
        return BearingFormatter.ToDms(bearing, precision.For(PrecisionScope.Display).BearingSeconds, CultureInfo.CurrentCulture);
    }
}
