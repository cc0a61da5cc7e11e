using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Layout;

/// <summary>
/// A plan item that is not the boundary, the points, or a dimension, such as an existing or
/// proposed road. A road is drawn as a set of lines: the reference line it follows and, when it
/// has a width, the line on its far side (or both sides of its axis).
/// </summary>
public sealed record PlanFeature(
    PlanFeatureKind Kind,
    string Name,
    IReadOnlyList<Coordinate> Points,
    double WidthMetres = 0)
{
    /// <summary>A road, existing or proposed.</summary>
    public bool IsRoad => Kind is PlanFeatureKind.Road or PlanFeatureKind.Street or PlanFeatureKind.AccessRoad;

    /// <summary>Existing or proposed.</summary>
    public RoadStatus Status { get; init; }

    /// <summary>Whether the road's lines run along an edge of the lot or along its own axis.</summary>
    public RoadPlacement Placement { get; init; }

    /// <summary>The side of the reference line the road is on, <c>+1</c> or <c>-1</c>.</summary>
    public int Side { get; init; } = 1;

    /// <summary>How far the road is pulled off its placement line.</summary>
    public double OffsetMetres { get; init; }

    /// <summary>Extends the line past its start.</summary>
    public double ExtendStartMetres { get; init; }

    /// <summary>Extends the line past its end.</summary>
    public double ExtendEndMetres { get; init; }

    /// <summary>The id of the parcel point the road's edge starts at, when it follows an edge.</summary>
    public string EdgeFrom { get; init; }

    /// <summary>The id of the parcel point the road's edge ends at.</summary>
    public string EdgeTo { get; init; }

    /// <summary>Drawing style.</summary>
    public double? LineWidthMillimetres { get; init; }
    public string Colour { get; init; }
    public double DashMillimetres { get; init; } = 3;
    public double GapMillimetres { get; init; } = 2;
    public double LabelPosition { get; init; } = 0.5;

    /// <summary>
    /// The line the road follows: the extended geometry pulled off its placement line by its
    /// offset.
    /// </summary>
    public IReadOnlyList<Coordinate> ReferenceLine
    {
        get
        {
            IReadOnlyList<Coordinate> line = Extended;
            // Extension comes first and the offset is applied to the extended line, so the run
            // past each end moves with it. Only edge roads with a non-zero offset and two or more
            // points are moved.
            return !IsRoad || Placement != RoadPlacement.OnEdge || OffsetMetres == 0 || line.Count < 2
                ? line
                : Offset(line, Side * OffsetMetres);
        }
    }

    /// <summary>
    /// The points with the ends run past the end vertices by the extend metres.
    /// </summary>
    private IReadOnlyList<Coordinate> Extended
    {
        get
        {
            // With fewer than two points there is no direction to run along, so the same list
            // comes back.
            if (Points.Count < 2 || (ExtendStartMetres == 0 && ExtendEndMetres == 0))
            {
                return Points;
            }
            static Coordinate Extend(Coordinate from, Coordinate to, double by)
            {
                // Moves `to` on along from→to by `by` metres: from (0,0) to (3,4) by 5 gives
                // (6,8). A zero-length segment leaves the point where it is.
                double dx = to.Easting - from.Easting, dy = to.Northing - from.Northing, length = double.Hypot(dx, dy);
                return length > 0 ? new(to.Easting + (dx / length) * by, to.Northing + (dy / length) * by) : to;
            }
            // The copy is written and Points is read, so the end extension uses the original
            // second-to-last point.
            var points = Points.ToList();
            points[0] = Extend(Points[1], Points[0], ExtendStartMetres);
            points[^1] = Extend(Points[^2], Points[^1], ExtendEndMetres);
            return points;
        }
    }

    /// <summary>
    /// The centreline: for a road along an edge, the reference line offset by half the width.
    /// </summary>
    public IReadOnlyList<Coordinate> Centreline =>
        !IsRoad || Placement != RoadPlacement.OnEdge
            ? ReferenceLine
            : Offset(ReferenceLine, Side * Math.Max(0, WidthMetres) / 2.0);

    /// <summary>
    /// Every line this feature is drawn with. A road with a width along an edge gets its reference
    /// line and the line a width away on its side; a road on its own axis gets the two lines half
    /// a width either side. Anything else is its reference line alone.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Coordinate>> DrawnLines
    {
        get
        {
            IReadOnlyList<Coordinate> reference = ReferenceLine;
            // A zero or negative width, or fewer than two points, draws the reference line alone.
            if (!IsRoad || WidthMetres <= 0 || reference.Count < 2)
            {
                return [reference];
            }
            // Side only matters along an edge; a road on its own axis is drawn the same distance
            // either side.
            return Placement == RoadPlacement.OnEdge
                ? [reference, Offset(reference, Side * WidthMetres)]
                : [Offset(reference, WidthMetres / 2), Offset(reference, -WidthMetres / 2)];
        }
    }

    /// <summary>
    /// Makes a road name from a street description: the text before the first comma, without a
    /// leading positional word.
    /// </summary>
    public static string RoadNameFromStreet(string street)
    {
        if (string.IsNullOrWhiteSpace(street))
        {
            return string.Empty;
        }
        string name = street.Trim();
        int comma = name.IndexOf(',', StringComparison.Ordinal);
        if (comma >= 0)
        {
            name = name[..comma];
        }
        // "ON", "AT", "ALONG" are positional, not part of the label.
        foreach (string lead in new[] { "ON ", "AT ", "ALONG " })
        {
            // Only the first matching word is removed, and its trailing space keeps words like
            // "ONTARIO": "ON MAIN RD, LOT 5" gives "MAIN RD".
            if (name.StartsWith(lead, StringComparison.OrdinalIgnoreCase))
            {
                name = name[lead.Length..];
                break;
            }
        }
        return name.Trim();
    }

    /// <summary>The road's name: its own, else the one made from the street.</summary>
    public string DisplayName(string headerStreet) =>
        string.IsNullOrWhiteSpace(Name) && IsRoad ? RoadNameFromStreet(headerStreet) : Name;

    /// <summary>
    /// A road that follows a lot's edge.
    /// <para>
    /// <paramref name="fromIndex"/> to the next vertex is the edge; the side is chosen away from
    /// the lot's interior. <paramref name="widthMetres"/> is the road width and
    /// <paramref name="extendMetres"/> the run past each end.
    /// </para>
    /// </summary>
    public static PlanFeature RoadAlongEdge(
        IReadOnlyList<Coordinate> parcel, int fromIndex, double widthMetres,
        RoadStatus status, string name, double extendMetres, IReadOnlyList<string> ids = null)
    {
        ArgumentNullException.ThrowIfNull(parcel);
        if (parcel.Count < 2)
        {
            throw new ArgumentException("A road needs a parcel edge: at least two points.", nameof(parcel));
        }
        // Wraps any index, negatives included, into range: -1 on a four-point parcel is 3. The
        // last vertex's edge closes back to the first.
        int i = ((fromIndex % parcel.Count) + parcel.Count) % parcel.Count;
        int k = (i + 1) % parcel.Count;
        Coordinate a = parcel[i], b = parcel[k];
        double dx = b.Easting - a.Easting, dy = b.Northing - a.Northing, length = double.Hypot(dx, dy);
        Coordinate mid = new((a.Easting + b.Easting) / 2, (a.Northing + b.Northing) / 2);
        // A quarter of the smaller of width and edge length, never under 0.5 m: width 8 on a 20 m
        // edge probes 2 m off the midpoint.
        double step = Math.Max(0.5, Math.Min(widthMetres, length) / 4);
        Coordinate probe = length > 0
            ? new(mid.Easting - (dy / length) * step, mid.Northing + (dx / length) * step)
            : mid;
        // The probe sits left of a→b, the side Offset moves positive offsets to. If that is inside
        // the lot the road goes right (-1). Two points make no ring, so the road stays left.
        int side = parcel.Count >= 3 && InsideRing(parcel, probe) ? -1 : 1;
        // Points stay the bare edge; width and extension are clamped to zero or more and applied
        // only when the lines are read.
        return new(
            PlanFeatureKind.Road,
            name ?? string.Empty,
            [a, b],
            Math.Max(0, widthMetres))
        {
            Status = status,
            Placement = RoadPlacement.OnEdge,
            Side = side,
            ExtendStartMetres = Math.Max(0, extendMetres),
            ExtendEndMetres = Math.Max(0, extendMetres),
            EdgeFrom = ids != null && i < ids.Count ? ids[i] : null,
            EdgeTo = ids != null && k < ids.Count ? ids[k] : null,
        };
    }

    /// <summary>Whether a point is inside a closed ring (ray casting).</summary>
    public static bool InsideRing(IReadOnlyList<Coordinate> ring, Coordinate p)
    {
        ArgumentNullException.ThrowIfNull(ring);
        bool inside = false;
        // j trails i and starts at the last point, so the closing edge is tested without repeating
        // the first point. An empty ring is outside.
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            // The straddle test short-circuits before the division, so a horizontal edge never
            // divides by zero. Each crossing flips the even-odd result.
            if ((ring[i].Northing > p.Northing) != (ring[j].Northing > p.Northing) &&
                p.Easting < (ring[j].Easting - ring[i].Easting)
                    * (p.Northing - ring[i].Northing) / (ring[j].Northing - ring[i].Northing) + ring[i].Easting)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>The extent of everything drawn.</summary>
    public BoundingBox? Extent
    {
        get
        {
            var points = DrawnLines.SelectMany(l => l).ToList();
            return points.Count == 0 ? null : BoundingBox.FromCoordinates(points);
        }
    }

    /// <summary>
    /// Offsets a polyline to its left by <paramref name="offset"/> metres (negative offsets move it
    /// to the right). Each interior vertex is moved along the average of its two neighbouring
    /// segment normals, scaled so the offset holds perpendicular to the segments.
    /// </summary>
    public static IReadOnlyList<Coordinate> Offset(IReadOnlyList<Coordinate> line, double offset)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (line.Count < 2)
        {
            return line;
        }
        static (double X, double Y) Normal(Coordinate a, Coordinate b)
        {
            double dx = b.Easting - a.Easting, dy = b.Northing - a.Northing, length = double.Hypot(dx, dy);
            // Left normal: a segment heading east gives (0, 1), north. A zero-length segment gives
            // no direction.
            return length > 0 ? (-dy / length, dx / length) : (0, 0);
        }
        var result = new List<Coordinate>();
        for (int i = 0; i < line.Count; i++)
        {
            (double X, double Y) n;
            if (i == 0) { n = Normal(line[0], line[1]); }
            else if (i == line.Count - 1) { n = Normal(line[^2], line[^1]); }
            else
            {
                var a = Normal(line[i - 1], line[i]);
                var b = Normal(line[i], line[i + 1]);
                double sx = a.X + b.X, sy = a.Y + b.Y, length = double.Hypot(sx, sy);
                // When the segments reverse, the normals cancel and the first segment's normal is
                // used.
                n = length < 1e-9 ? a : (sx / length, sy / length);
                // Scale so the offset holds perpendicular to the segment, capped at sharp corners.
                double cos = n.X * a.X + n.Y * a.Y;
                // Divides by the cosine of half the turn: a right angle moves the vertex about
                // 1.414 × offset, so both adjacent lines sit exactly offset away. The 0.25 floor
                // caps this at 4 × offset.
                double scale = 1 / Math.Max(cos, 0.25);
                n = (n.X * scale, n.Y * scale);
            }
            result.Add(new(line[i].Easting + n.X * offset, line[i].Northing + n.Y * offset));
        }
        return result;
    }
}
