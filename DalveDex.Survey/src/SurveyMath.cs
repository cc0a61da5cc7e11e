using DalveDex.Geometry;

namespace DalveDex.Survey;

/// <summary>
/// Deterministic computations on grid coordinates: the whole circle bearing and horizontal distance between two points
/// (the inverse problem), the point a bearing and distance lead to (the direct problem), and the area, perimeter, and
/// winding direction of a ring of vertices. Bearings are whole circle from grid north, clockwise; distances are
/// horizontal, with height used only for the slope distance.
/// </summary>
public static class SurveyMath
{
    /// <summary>The horizontal distance between two grid positions.</summary>
    public static Distance HorizontalDistance(Coordinate from, Coordinate to)
    {
        double de = to.Easting - from.Easting;
        double dn = to.Northing - from.Northing;
        // Hypot avoids the overflow and underflow that squaring very large or very small
        // differences would cause.
        return Distance.FromMetres(double.Hypot(de, dn));
    }

    /// <summary>
    /// The slope distance between two positions that both carry an elevation, folding the height difference into the
    /// horizontal distance.
    /// </summary>
    public static Distance SlopeDistance(Coordinate from, Coordinate to)
    {
        if (!from.HasElevation || !to.HasElevation)
        {
            // Both ends need a height, because a missing one cannot be taken as zero without
            // giving a false slope.
            throw new ArgumentException("Slope distance requires an elevation on both coordinates.", nameof(from));
        }

        double horizontal = HorizontalDistance(from, to).Metres;
        double vertical = to.Elevation!.Value - from.Elevation!.Value;
        return Distance.FromMetres(double.Hypot(horizontal, vertical));
    }

    /// <summary>
    /// The whole circle bearing from one position to another, grid north at zero, clockwise. Two coincident positions
    /// carry no direction and are refused.
    /// </summary>
    public static Bearing WholeCircleBearing(Coordinate from, Coordinate to)
    {
        double de = to.Easting - from.Easting;
        double dn = to.Northing - from.Northing;
        // Exact equality only; nearly coincident points still give a bearing, although it may be
        // unreliable.
        if (de == 0 && dn == 0)
        {
            throw new ArgumentException("A bearing is undefined between two identical coordinates.", nameof(to));
        }

        // The arguments are (de, dn), not (dn, de), so zero points north and angles grow
        // clockwise, e.g. de=1, dn=0 gives 90 degrees.
        return Bearing.FromRadians(Math.Atan2(de, dn));
    }

    /// <summary>The inverse problem: the whole circle bearing and horizontal distance between the positions.</summary>
    public static (Bearing Bearing, Distance Distance) Inverse(Coordinate from, Coordinate to) =>
        (WholeCircleBearing(from, to), HorizontalDistance(from, to));

    /// <summary>
    /// The direct problem: the position reached by travelling a distance along a bearing from a position, grid north at
    /// zero and clockwise. The elevation is carried unchanged from the start.
    /// </summary>
    public static Coordinate Forward(Coordinate from, Bearing bearing, Distance distance)
    {
        double easting = distance.Metres * Math.Sin(bearing.Radians);
        double northing = distance.Metres * Math.Cos(bearing.Radians);
        return new Coordinate(from.Easting + easting, from.Northing + northing, from.Elevation);
    }

    /// <summary>
    /// The area enclosed by a ring of vertices on the plane, by the shoelace formula; the closure is taken as the
    /// return leg from the last vertex to the first, whether or not the ring repeats the first point at its end.
    /// </summary>
    public static Area PolygonArea(IReadOnlyList<Coordinate> vertices)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        int n = EffectiveRingLength(vertices);
        if (n < 3)
        {
            throw new ArgumentException("At least three distinct vertices are required to compute an area.", nameof(vertices));
        }

        // Coordinates are shifted to the first vertex before multiplying, so grid values near 10^5
        // to 10^6 do not lose precision in the cross products.
        double refEasting = vertices[0].Easting;
        double refNorthing = vertices[0].Northing;
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            Coordinate current = vertices[i];
            // The modulo over n, not Count, closes the ring onto vertex 0 and skips a repeated
            // closing vertex.
            Coordinate next = vertices[(i + 1) % n];
            double cx = current.Easting - refEasting, cy = current.Northing - refNorthing;
            double nx = next.Easting - refEasting, ny = next.Northing - refNorthing;
            sum += (cx * ny) - (nx * cy);
        }

        return Area.FromSquareMetres(Math.Abs(sum) / 2.0);
    }

    /// <summary>
    /// The perimeter of a ring of vertices, the distances of every side including the closure back to the first vertex.
    /// </summary>
    public static Distance Perimeter(IReadOnlyList<Coordinate> vertices)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        int n = EffectiveRingLength(vertices);
        if (n < 3)
        {
            throw new ArgumentException("At least three distinct vertices are required to compute a perimeter.", nameof(vertices));
        }

        double total = 0;
        for (int i = 0; i < n; i++)
        {
            total += HorizontalDistance(vertices[i], vertices[(i + 1) % n]).Metres;
        }

        return Distance.FromMetres(total);
    }

    /// <summary>
    /// Whether a ring of vertices runs clockwise on the plane, by the sign of the shoelace sum.
    /// </summary>
    public static bool IsClockwise(IReadOnlyList<Coordinate> vertices)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        int n = EffectiveRingLength(vertices);
        if (n < 3)
        {
            throw new ArgumentException("At least three distinct vertices are required to determine winding.", nameof(vertices));
        }

        double refEasting = vertices[0].Easting;
        double refNorthing = vertices[0].Northing;
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            Coordinate current = vertices[i];
            Coordinate next = vertices[(i + 1) % n];
            double cx = current.Easting - refEasting, cy = current.Northing - refNorthing;
            double nx = next.Easting - refEasting, ny = next.Northing - refNorthing;
            sum += (cx * ny) - (nx * cy);
        }

        // On an east/north plane a negative shoelace sum means clockwise, e.g. (0,0),(0,1),(1,1)
        // gives -1.
        return sum < 0;
    }

    /// <summary>
    /// The number of corners forming a ring, leaving aside a closing vertex that simply repeats the first.
    /// </summary>
    private static int EffectiveRingLength(IReadOnlyList<Coordinate> vertices)
    {
        int n = vertices.Count;
        // A tolerance of zero removes only an exact repeat of the first point; a near repeat
        // counts as its own corner.
        if (n >= 2 && vertices[^1].IsCoincidentWith(vertices[0], 0))
        {
            n--;
        }

        return n;
    }
}
