using DalveDex.Geometry;
using DalveDex.CAD;

namespace DalveDex.Rendering;

/// <summary>
/// Hit-testing and snapping against a drawing. Tolerance is screen pixels, like
/// <see cref="IntentResolver"/>'s; both sit in this library so the picking rule can be tested.
/// </summary>
public static class PickService
{
    public const double DefaultTolerancePixels = 7d;

    /// <summary>The nearest pickable entity within the tolerance, or <see langword="null"/>.</summary>
    public static CadEntity? Pick(
        CadDrawing drawing, Camera camera, ScreenPoint cursor, double tolerancePixels = DefaultTolerancePixels)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(camera);

        // The cursor and tolerance are turned into world metres so distances compare in the
        // drawing's own units.
        Coordinate cursorWorld = camera.ToWorld(cursor);
        double toleranceMetres = camera.PixelsToMetres(tolerancePixels);
        // A box of tolerance around the cursor narrows the query; the exact distance check below
        // still rejects its corners.
        BoundingBox searchBounds = BoundingBox.FromCorners(cursorWorld, cursorWorld).Expand(toleranceMetres);

        CadEntity? best = null;
        double bestDistance = double.PositiveInfinity;
        int bestPriority = int.MaxValue;
        foreach (CadEntity entity in drawing.Query(searchBounds))
        {
            // Entities on layers that are not pickable are skipped even when nearest.
            if (!drawing.Layer(entity.LayerName).CanPick)
                continue;

            double distance = entity.DistanceTo(cursorWorld);
            if (distance > toleranceMetres)
                continue;

            int priority = PickPriority(entity);
            // Priority wins before distance: a control point at the tolerance edge beats a polygon
            // under the cursor; within one priority the nearer wins, and exact ties keep the first
            // met.
            if (priority < bestPriority || (priority == bestPriority && distance < bestDistance))
            {
                best = entity;
                bestDistance = distance;
                bestPriority = priority;
            }
        }

        return best;
    }

    /// <summary>
    /// All pickable entities in a window — dragged left to right it takes only entities wholly
    /// inside; dragged right to left (crossing) it takes every entity the window touches. This
    /// lives here, not in a shell, so the verb's rule can be tested.
    /// </summary>
    public static IReadOnlyList<CadEntity> PickWindow(CadDrawing drawing, Camera camera, ScreenPoint start, ScreenPoint end)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(camera);

        // Drag direction alone decides the mode; a purely vertical drag counts as a window, not
        // crossing.
        bool crossing = end.X < start.X;
        BoundingBox window = BoundingBox.FromCorners(camera.ToWorld(start), camera.ToWorld(end));
        var picked = new List<CadEntity>();
        foreach (CadEntity entity in drawing.Query(window))
        {
            if (!drawing.Layer(entity.LayerName).CanPick)
                continue;

            BoundingBox bounds = entity.Bounds;
            // Checking the two opposite bounds corners is enough for a rectangle to lie wholly
            // inside the window.
            bool contained =
                window.Contains(new Coordinate(bounds.MinEasting, bounds.MinNorthing)) &&
                window.Contains(new Coordinate(bounds.MaxEasting, bounds.MaxNorthing));
            // In crossing mode every entity the query returned is taken, so "touches" means
            // whatever Query matches.
            if (contained || crossing)
                picked.Add(entity);
        }

        return picked;
    }

    /// <summary>The nearest pickable vertex within the tolerance, or <see langword="null"/>.</summary>
    public static Coordinate? Snap(
        CadDrawing drawing, Camera camera, ScreenPoint cursor, double tolerancePixels = 10d)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(camera);

        Coordinate cursorWorld = camera.ToWorld(cursor);
        double toleranceMetres = camera.PixelsToMetres(tolerancePixels);
        BoundingBox searchBounds = BoundingBox.FromCorners(cursorWorld, cursorWorld).Expand(toleranceMetres);

        Coordinate? best = null;
        // Starting at the tolerance makes it the cut-off; with <= a later vertex at equal distance
        // replaces an earlier one.
        double bestDistance = toleranceMetres;
        foreach (CadEntity entity in drawing.Query(searchBounds))
        {
            // Snap targets are geometry: on-but-non-printing layers still count, off layers don't.
            if (!drawing.Layer(entity.LayerName).IsVisible)
                continue;

            foreach (Coordinate vertex in VerticesOf(entity))
            {
                double distance = double.Hypot(vertex.Easting - cursorWorld.Easting, vertex.Northing - cursorWorld.Northing);
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = vertex;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Only these types give snap vertices; any other entity gives none and cannot be snapped to.
    /// </summary>
    private static IEnumerable<Coordinate> VerticesOf(CadEntity entity) => entity switch
    {
        CadPoint point => [point.Position],
        CadControlPoint control => [control.Position],
        CadPolyline polyline => polyline.Vertices,
        CadPolygon polygon => polygon.Vertices,
        _ => [],
    };

    /// <summary>
    /// Lower ranks first in Pick. A control point is matched before CadPoint, so a control point
    /// that is also a point keeps rank 0.
    /// </summary>
    private static int PickPriority(CadEntity entity) => entity switch
    {
        CadControlPoint => 0,                    // survey control outranks everything
        CadPoint => 1,
        CadControlConnection => 2,               // a line outranks the parcel it cuts
        _ when entity is CadPolyline => 3,       // sits over any polygon it crosses
        CadPolygon => 4,
        _ => 5,
    };
}
