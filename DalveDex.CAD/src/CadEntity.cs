/*
 * Defines the editable entity base and its point, open-line, closed-boundary and text kinds. The
 * base lazily caches a bounding box from ComputeBounds, and each subclass must clear that cache
 * through InvalidateBounds after every geometry change. Picking uses DistanceTo: points measure
 * straight-line distance, lines and boundaries take the minimum over their segments through the
 * shared DistanceToSegment helper, and text returns infinity so it is never picked. The ids are
 * fixed at construction; only the geometry (and a point's id) changes afterwards.
 */
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.CAD;

/// <summary>An editable entity in a CAD drawing.</summary>
public abstract class CadEntity
{
    /// <summary>
    /// Null means not yet computed. The Bounds getter fills it on first read and InvalidateBounds
    /// empties it.
    /// </summary>
    private BoundingBox? cachedBounds;

    protected CadEntity(string layerName)
    {
        // Only blank names are rejected here. Whether the layer exists is checked when the entity
        // is added to a drawing.
        ArgumentException.ThrowIfNullOrWhiteSpace(layerName);
        LayerName = layerName;
    }

    /// <summary>A stable identity, used by selection and undo.</summary>
    public Guid Id { get; } = Guid.NewGuid();

    public string LayerName { get; }

    /// <summary>
    /// Computed once and then reused. A mutation that skips InvalidateBounds leaves this stale, and
    /// the drawing's spatial index is built from this value.
    /// </summary>
    public BoundingBox Bounds => cachedBounds ??= ComputeBounds();

    /// <summary>A short type name for the UI ("Polyline", "Boundary", "Point", "Label").</summary>
    public abstract string TypeName { get; }

    /// <summary>
    /// Called only when the cache is empty, so it should read current geometry and have no side
    /// effects.
    /// </summary>
    protected abstract BoundingBox ComputeBounds();

    /// <summary>How far a point is from the entity, for picking. <see cref="double.PositiveInfinity"/> if not pickable.</summary>
    public abstract double DistanceTo(Coordinate point);

    /// <summary>Moves the entity by an offset.</summary>
    public abstract void Translate(double deltaEasting, double deltaNorthing);

    /// <summary>Applies a coordinate transform.</summary>
    public abstract void Remap(Func<Coordinate, Coordinate> map);

    /// <summary>
    /// Every member that moves a vertex, anchor or position calls this after the change.
    /// </summary>
    protected void InvalidateBounds() => cachedBounds = null;

    /// <summary>
    /// Projects the point onto the segment's line, clamps the projection to the segment, and
    /// measures to that foot. For segment (0,0)–(10,0) and point (4,3): the parameter is 40/100 =
    /// 0.4, the foot is (4,0) and the distance is 3. For point (14,3) the parameter is 1.4, clamped
    /// to 1, so the foot is (10,0) and the distance is 5.
    /// </summary>
    protected static double DistanceToSegment(Coordinate point, Coordinate start, Coordinate end)
    {
        double deltaEasting = end.Easting - start.Easting;
        double deltaNorthing = end.Northing - start.Northing;
        double segmentLengthSquared = (deltaEasting * deltaEasting) + (deltaNorthing * deltaNorthing);
        // A zero-length segment would divide by zero below, so the distance to its single point is
        // used instead.
        if (segmentLengthSquared == 0)
        {
            return double.Hypot(point.Easting - start.Easting, point.Northing - start.Northing);
        }

        double parameter = (((point.Easting - start.Easting) * deltaEasting) +
                            ((point.Northing - start.Northing) * deltaNorthing)) / segmentLengthSquared;
        // Clamping makes points beyond either end measure to that endpoint rather than to the
        // infinite line.
        parameter = Math.Clamp(parameter, 0, 1);
        double easting = start.Easting + (parameter * deltaEasting);
        double northing = start.Northing + (parameter * deltaNorthing);
        return double.Hypot(point.Easting - easting, point.Northing - northing);
    }
}

/// <summary>A sketched point — a setup station, a corner, or a free position.</summary>
public sealed class CadPoint : CadEntity
{
    /// <summary>
    /// The id is optional and may stay null.
    /// </summary>
    public CadPoint(string layerName, Coordinate position, string? pointId = null)
        : base(layerName)
    {
        Position = position;
        PointId = pointId;
    }

    public Coordinate Position { get; private set; }

    /// <summary>An identifier (a station number, a corner letter), if the point has one.</summary>
    public string? PointId { get; private set; }

    public override string TypeName => "Point";

    public void MoveTo(Coordinate position)
    {
        Position = position;
        InvalidateBounds();
    }

    /// <summary>
    /// Null clears the id. The geometry is unchanged, so the bounds cache is left alone.
    /// </summary>
    public void Rename(string? pointId) => PointId = pointId;

    public override void Translate(double deltaEasting, double deltaNorthing) =>
        MoveTo(Position.Offset(deltaEasting, deltaNorthing));

    public override void Remap(Func<Coordinate, Coordinate> map)
    {
        ArgumentNullException.ThrowIfNull(map);
        MoveTo(map(Position));
    }

    protected override BoundingBox ComputeBounds() => BoundingBox.FromCorners(Position, Position);

    public override double DistanceTo(Coordinate point) =>
        double.Hypot(point.Easting - Position.Easting, point.Northing - Position.Northing);
}

/// <summary>An open sketched line — a fence, a tree line, a chain between two points.</summary>
public sealed class CadPolyline : CadEntity
{
    private readonly List<Coordinate> vertices;

    public CadPolyline(string layerName, IReadOnlyList<Coordinate> vertices)
        : base(layerName)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        // Two vertices give at least one segment, so Length and DistanceTo always have something
        // to loop over.
        if (vertices.Count < 2)
        {
            throw new ArgumentException("A polyline needs at least two vertices.", nameof(vertices));
        }

        // The vertices are copied into a list this entity owns, so later edits to the caller's
        // list do not reach it.
        this.vertices = [.. vertices];
    }

    public IReadOnlyList<Coordinate> Vertices => vertices;

    public override string TypeName => "Polyline";

    public void MoveVertex(int index, Coordinate position)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // The index must lie in 0 to Count-1. The vertex count never changes after construction.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, vertices.Count);
        vertices[index] = position;
        InvalidateBounds();
    }

    public override void Translate(double deltaEasting, double deltaNorthing)
    {
        for (int i = 0; i < vertices.Count; i++)
        {
            // Vertices are replaced in place; the list is never swapped for a new one.
            vertices[i] = vertices[i].Offset(deltaEasting, deltaNorthing);
        }

        InvalidateBounds();
    }

    public override void Remap(Func<Coordinate, Coordinate> map)
    {
        ArgumentNullException.ThrowIfNull(map);
        for (int i = 0; i < vertices.Count; i++)
        {
            vertices[i] = map(vertices[i]);
        }

        InvalidateBounds();
    }

    /// <summary>
    /// Sums the horizontal distance of each consecutive pair. The line is open, so the last vertex
    /// is not joined back to the first.
    /// </summary>
    public Distance Length
    {
        get
        {
            double total = 0;
            for (int i = 0; i < Vertices.Count - 1; i++)
            {
                total += SurveyMath.HorizontalDistance(Vertices[i], Vertices[i + 1]).Metres;
            }

            return Distance.FromMetres(total);
        }
    }

    protected override BoundingBox ComputeBounds() => BoundingBox.FromCoordinates(Vertices);

    /// <summary>
    /// Returns the minimum over the Count-1 segments. There is no closing segment, unlike the
    /// boundary.
    /// </summary>
    public override double DistanceTo(Coordinate point)
    {
        double best = double.PositiveInfinity;
        for (int i = 0; i < Vertices.Count - 1; i++)
        {
            best = Math.Min(best, DistanceToSegment(point, Vertices[i], Vertices[i + 1]));
        }

        return best;
    }
}

/// <summary>
/// A sketched polygon — usually a parcel boundary. Closed implicitly; the first vertex is not
/// repeated at the end.
/// </summary>
public sealed class CadPolygon : CadEntity
{
    private readonly List<Coordinate> vertices;

    public CadPolygon(string layerName, IReadOnlyList<Coordinate> vertices)
        : base(layerName)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        // A copy is taken before the closing vertex is trimmed, so the caller's list is untouched.
        var ordered = vertices.ToList();
        // Drop a repeated closing vertex if the caller supplied one.
        if (ordered.Count >= 2 && ordered[^1].IsCoincidentWith(ordered[0]))
        {
            ordered.RemoveAt(ordered.Count - 1);
        }

        // The count is checked after trimming, so A,B,A becomes A,B and is rejected.
        if (ordered.Count < 3)
        {
            throw new ArgumentException("A boundary needs at least three vertices.", nameof(vertices));
        }

        this.vertices = ordered;
    }

    public IReadOnlyList<Coordinate> Vertices => vertices;

    public override string TypeName => "Boundary";

    public void MoveVertex(int index, Coordinate position)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, vertices.Count);
        vertices[index] = position;
        InvalidateBounds();
    }

    public override void Translate(double deltaEasting, double deltaNorthing)
    {
        for (int i = 0; i < vertices.Count; i++)
        {
            vertices[i] = vertices[i].Offset(deltaEasting, deltaNorthing);
        }

        InvalidateBounds();
    }

    public override void Remap(Func<Coordinate, Coordinate> map)
    {
        ArgumentNullException.ThrowIfNull(map);
        for (int i = 0; i < vertices.Count; i++)
        {
            vertices[i] = map(vertices[i]);
        }

        InvalidateBounds();
    }

    /// <summary>
    /// Both Area and Perimeter receive the unclosed vertex list.
    /// </summary>
    public Area Area => SurveyMath.PolygonArea(Vertices);

    public Distance Perimeter => SurveyMath.Perimeter(Vertices);

    protected override BoundingBox ComputeBounds() => BoundingBox.FromCoordinates(Vertices);

    public override double DistanceTo(Coordinate point)
    {
        double best = double.PositiveInfinity;
        for (int i = 0; i < Vertices.Count; i++)
        {
            Coordinate start = Vertices[i];
            // The modulo adds the closing edge. With three vertices, i = 2 pairs vertex 2 with
            // vertex 0.
            Coordinate end = Vertices[(i + 1) % Vertices.Count];
            best = Math.Min(best, DistanceToSegment(point, start, end));
        }

        return best;
    }
}

/// <summary>A piece of plan text; no geometry of its own.</summary>
public sealed class CadText : CadEntity
{
    public CadText(
        string layerName,
        Coordinate anchor,
        string text,
        LabelAlignment alignment = LabelAlignment.UpperRight,
        double rotationRadians = 0)
        : base(layerName)
    {
        // Null text is rejected, but empty text is allowed.
        ArgumentNullException.ThrowIfNull(text);
        Anchor = anchor;
        Text = text;
        Alignment = alignment;
        RotationRadians = rotationRadians;
    }

    public Coordinate Anchor { get; private set; }

    public string Text { get; }

    public LabelAlignment Alignment { get; }

    public double RotationRadians { get; }

    public override string TypeName => "Label";

    /// <summary>
    /// Only the anchor moves. Alignment and rotation stay as constructed.
    /// </summary>
    public override void Translate(double deltaEasting, double deltaNorthing)
    {
        Anchor = Anchor.Offset(deltaEasting, deltaNorthing);
        InvalidateBounds();
    }

    public override void Remap(Func<Coordinate, Coordinate> map)
    {
        ArgumentNullException.ThrowIfNull(map);
        Anchor = map(Anchor);
        InvalidateBounds();
    }

    /// <summary>
    /// The bounds are a zero-size box at the anchor and do not include the text's drawn extent.
    /// </summary>
    protected override BoundingBox ComputeBounds() => BoundingBox.FromCorners(Anchor, Anchor);

    /// <summary>
    /// Infinity keeps labels out of distance-based picking.
    /// </summary>
    public override double DistanceTo(Coordinate point) => double.PositiveInfinity;
}
