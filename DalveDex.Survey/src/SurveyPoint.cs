using DalveDex.Geometry;

namespace DalveDex.Survey;

/// <summary>A single surveyed point: its identifier, position, kind and an optional description.</summary>
public sealed record SurveyPoint(
    string Id,
    Coordinate Position,
    SurveyPointKind Kind = SurveyPointKind.Boundary,
    string? Description = null);

/// <summary>
/// A surveyed boundary ring: at least three points in order, its area, perimeter, and the bearing and distance of
/// each of its legs.
/// </summary>
public sealed class SurveyBoundary
{
    public SurveyBoundary(IReadOnlyList<SurveyPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 3)
        {
            throw new ArgumentException("A boundary needs at least three points.", nameof(points));
        }

        // A copy is taken, so later changes to the caller's list do not alter the boundary.
        Points = [.. points];
    }

    public IReadOnlyList<SurveyPoint> Points { get; }

    /// <summary>
    /// A new list is built on every read, so Area and Perimeter each pay one projection.
    /// </summary>
    public IReadOnlyList<Coordinate> Coordinates
    {
        get
        {
            List<Coordinate> coords = [];
            coords.AddRange(Points.Select(p => p.Position));
            return coords.AsReadOnly();
        }
    }

    /// <summary>
    /// Throws if the positions reduce to fewer than three corners, for example when the last point
    /// repeats the first in a three point list.
    /// </summary>
    public Area Area => SurveyMath.PolygonArea(Coordinates);

    public Distance Perimeter => SurveyMath.Perimeter(Coordinates);

    public IReadOnlyList<BoundaryLeg> Legs()
    {
        List<BoundaryLeg> legs = new(Points.Count);
        // The last leg runs from the final point back to the first, giving one leg per point; a
        // repeated closing point gives a coincident leg, and Inverse throws on it.
        for (int i = 0; i < Points.Count; i++)
        {
            SurveyPoint from = Points[i], to = Points[(i + 1) % Points.Count];
            (Bearing bearing, Distance distance) = SurveyMath.Inverse(from.Position, to.Position);
            legs.Add(new BoundaryLeg(from, to, bearing, distance));
        }

        return legs;
    }
}

public sealed record BoundaryLeg(SurveyPoint From, SurveyPoint To, Bearing Bearing, Distance Distance);
