using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Data.Validation;

/// <summary>
/// Inspects a point set before it is handed to the rest of the software, so
/// the problems that would otherwise surface later as a silently distorted
/// boundary, or a surveyed point that has quietly turned into something
/// else, are reported up front instead.
/// </summary>
/// <remarks>
/// <para>
/// A warning never stops anything; it is information for the person, and is
/// shown alongside the data so the person can decide whether it matters. An
/// error is used for a coordinate that is not a number and for a label that
/// is used more than once.
/// </para>
/// </remarks>
public static class SurveyDataValidator
{
    /// <summary>
    /// Proximity, in metres, within which two points are reported as sitting
    /// on top of one another.
    /// </summary>
    public const double CoincidenceToleranceMetres = 0.001;

    /// <summary>
    /// Checks a set of points, reporting every problem in one pass rather
    /// than stopping at the first.
    /// </summary>
    /// <param name="points">The points to check.</param>
    /// <param name="lineNumbers">
    /// Optional. The source line of each point, indexed exactly as
    /// <paramref name="points"/> is. When supplied, any issue about a
    /// particular point can name the line it came from, which is the only
    /// way to send somebody back to the right place in the file.
    /// </param>
    public static ValidationReport Validate(
        IReadOnlyList<SurveyPoint> points,
        IReadOnlyList<int>? lineNumbers = null)
    {
        ArgumentNullException.ThrowIfNull(points);

        var issues = new List<ValidationIssue>();

        // An empty set gets this single error and nothing else, because none of the other checks
        // would have anything to report.
        if (points.Count == 0)
        {
            issues.Add(new ValidationIssue(
                IssueSeverity.Error,
                "No points could be read from this file."));
            return new ValidationReport(issues);
        }

        // Line numbers are optional, and a list shorter than points gives null for the points past
        // its end instead of throwing.
        int? LineOf(int index) =>
            lineNumbers is not null && index < lineNumbers.Count ? lineNumbers[index] : null;

        CheckIdentifiers(points, LineOf, issues);
        CheckCoordinates(points, LineOf, issues);
        CheckCoincidence(points, LineOf, issues);
        CheckBoundaryViability(points, issues);

        return new ValidationReport(issues);
    }

    /// <summary>
    /// Missing or duplicated labels. A missing label is a warning; a label
    /// that was already used by an earlier point is reported as an error.
    /// Labels are compared without regard to case.
    /// </summary>
    private static void CheckIdentifiers(
        IReadOnlyList<SurveyPoint> points,
        Func<int, int?> lineOf,
        List<ValidationIssue> issues)
    {
        // The dictionary holds the index of the first point with each label. Every later
        // duplicate, however many there are, names that first line rather than the previous
        // repeat. "A1" and "a1" count as the same label.
        var firstSeen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < points.Count; i++)
        {
            string id = points[i].Id;

            if (string.IsNullOrWhiteSpace(id))
            {
                issues.Add(new ValidationIssue(
                    IssueSeverity.Warning,
                    "A point has no identifier. GEO3NEX will number it automatically.",
                    lineOf(i)));
                // Blank labels are never added to the dictionary, so several unlabelled points
                // give one warning each and no duplicate errors.
                continue;
            }

            if (firstSeen.TryGetValue(id, out int original))
            {
                issues.Add(new ValidationIssue(
                    IssueSeverity.Error,
                    $"Point {id} appears more than once. It was already used for the point on " +
                    $"line {lineOf(original)?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "earlier in the file"}.",
                    lineOf(i)));
            }
            else
            {
                // Only the first occurrence is stored. Later duplicates leave the entry unchanged.
                firstSeen[id] = i;
            }
        }
    }

    /// <summary>
    /// Coordinates that are not numbers, and coordinates that still read as
    /// degrees rather than grid metres.
    /// </summary>
    private static void CheckCoordinates(
        IReadOnlyList<SurveyPoint> points,
        Func<int, int?> lineOf,
        List<ValidationIssue> issues)
    {
        for (int i = 0; i < points.Count; i++)
        {
            var point = points[i];

            if (!point.Position.IsValid)
            {
                issues.Add(new ValidationIssue(
                    IssueSeverity.Error,
                    $"Point {point.Id} has a coordinate that is not a number.",
                    lineOf(i)));
                // A coordinate that is not a number skips the degree check, so the point gets
                // exactly one coordinate issue.
                continue;
            }

            // An easting inside plus or minus 180 together with a northing
            // inside plus or minus 90 suggests the numbers are still
            // longitude and latitude in degrees.
            if (Math.Abs(point.Position.Easting) <= 180.0
                && Math.Abs(point.Position.Northing) <= 90.0)
            {
                issues.Add(new ValidationIssue(
                    IssueSeverity.Warning,
                    $"Point {point.Id} reads {point.Position.Easting:F4}, {point.Position.Northing:F4}, " +
                    "which looks like degrees rather than metres on a grid. Check the coordinate system " +
                    "before importing.",
                    lineOf(i)));
            }
        }
    }

    /// <summary>
    /// Points lying essentially on top of one another. A warning rather than
    /// an error: in a point-to-point survey the first and last points of a
    /// cycle are commonly the same physical point. Each point is reported at
    /// most once, against the first earlier point it coincides with.
    /// </summary>
    private static void CheckCoincidence(
        IReadOnlyList<SurveyPoint> points,
        Func<int, int?> lineOf,
        List<ValidationIssue> issues)
    {
        for (int i = 0; i < points.Count; i++)
        {
            // Each point is compared only with earlier points, and the break stops after the first
            // match. Three coincident points therefore give two warnings, not three. The cost is
            // O(n²) in the number of points.
            for (int j = 0; j < i; j++)
            {
                if (points[i].Position.IsCoincidentWith(
                        points[j].Position, CoincidenceToleranceMetres))
                {
                    issues.Add(new ValidationIssue(
                        IssueSeverity.Warning,
                        $"Point {points[i].Id} has the same coordinates as {points[j].Id}.",
                        lineOf(i)));
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Whether the points, taken in file order, could describe a polygon at
    /// all. Fewer than three distinct points is reported as information; a
    /// ring that crosses itself is a sign the points may be out of order.
    /// </summary>
    private static void CheckBoundaryViability(
        IReadOnlyList<SurveyPoint> points,
        List<ValidationIssue> issues)
    {
        // Dropping coincident points first, the closing duplicate among them:
        // a traverse that returns to its start is not "crossing itself".
        var distinct = new List<Coordinate>();
        foreach (var point in points)
        {
            // Invalid positions are left out, so a coordinate that is not a number never reaches
            // Cross. The first of any group of coincident points is kept, and file order is
            // preserved for the ring.
            if (point.Position.IsValid
                && !distinct.Any(c => c.IsCoincidentWith(
                       point.Position, CoincidenceToleranceMetres)))
            {
                distinct.Add(point.Position);
            }
        }

        // With fewer than three distinct points no polygon can be formed, so the self-intersection
        // test is not run.
        if (distinct.Count < 3)
        {
            issues.Add(new ValidationIssue(
                IssueSeverity.Information,
                distinct.Count switch
                {
                    0 => "There are no usable coordinates to plot.",
                    1 => "Only one point — a boundary needs at least three.",
                    _ => "Only two distinct points — a boundary needs at least three.",
                }));
            return;
        }

        if (SelfIntersects(distinct))
        {
            issues.Add(new ValidationIssue(
                IssueSeverity.Warning,
                "Joining these points in file order produces a boundary that crosses itself. " +
                "The points may be listed out of order."));
        }
    }

    /// <summary>
    /// Whether a ring of coordinates, joined in order and closed, crosses
    /// itself anywhere other than at a shared vertex.
    /// </summary>
    /// <remarks>
    /// Every segment is compared against every other, which is O(n²).
    /// </remarks>
    public static bool SelfIntersects(IReadOnlyList<Coordinate> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);

        int n = ring.Count;
        // Three or fewer vertices give at most three sides, and each pair of them is adjacent.
        // Nothing can cross, so the loops are skipped.
        if (n < 4)
        {
            // A triangle's sides can only meet at their vertices.
            return false;
        }

        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                // Adjacent segments share a vertex in a closed ring, by
                // definition; that is not a crossing.
                if (j == i || j == i + 1)
                {
                    continue;
                }

                // The first and last segments share a vertex across the wrap.
                if (i == 0 && j == n - 1)
                {
                    continue;
                }

                // Segment k runs from ring[k] to ring[(k + 1) % n], so the modulo closes the ring
                // with a segment from the last vertex back to the first. For n = 5, segment 4
                // joins ring[4] to ring[0]. Every pair is tested once and the first crossing found
                // ends the search.
                if (SegmentsCross(
                        ring[i], ring[(i + 1) % n],
                        ring[j], ring[(j + 1) % n]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Whether two segments genuinely cross, as opposed to merely touching
    /// at an endpoint. This is the proper-intersection form, where a shared
    /// endpoint or a collinear overlap are deliberately <em>not</em> counted
    /// as a crossing.
    /// </summary>
    private static bool SegmentsCross(
        Coordinate a1, Coordinate a2,
        Coordinate b1, Coordinate b2)
    {
        // d1 and d2 give the side of line b that a's two endpoints lie on. d3 and d4 give the side
        // of line a that b's endpoints lie on.
        double d1 = Cross(b1, b2, a1);
        double d2 = Cross(b1, b2, a2);
        double d3 = Cross(a1, a2, b1);
        double d4 = Cross(a1, a2, b2);

        // The inequalities are strict, so a zero from Cross never counts. An endpoint lying on the
        // other segment, or two collinear segments, is treated as touching rather than crossing.
        // For example, (0,0)-(2,2) against (0,2)-(2,0) gives d1 = 4, d2 = -4, d3 = -4 and d4 = 4,
        // so the segments cross.
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0))
            && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    /// <summary>
    /// Twice the signed area of the triangle <paramref name="from"/>,
    /// <paramref name="to"/>, <paramref name="point"/> — positive if the
    /// point is to the left of the directed segment, negative if to the
    /// right, zero if collinear.
    /// </summary>
    private static double Cross(Coordinate from, Coordinate to, Coordinate point) =>
        (to.Easting - from.Easting) * (point.Northing - from.Northing)
        - (to.Northing - from.Northing) * (point.Easting - from.Easting);
}
