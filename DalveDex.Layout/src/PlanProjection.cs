using DalveDex.Geometry;

namespace DalveDex.Layout;

/// <summary>
/// Converts ground coordinates (metres) to page coordinates (mm).
///
/// <para>
/// Easting is X and northing is Y; page Y runs down, so northing is subtracted.
/// </para>
/// </summary>
public sealed class PlanProjection
{
    public PlanProjection(PlanScale scale, PageRect viewport, Coordinate groundCentre)
    {
        Scale = scale;
        Viewport = viewport;
        GroundCentre = groundCentre;
    }

    public PlanScale Scale { get; }

    /// <summary>The part of the page the drawing occupies — y down.</summary>
    public PageRect Viewport { get; }

    /// <summary>The ground coordinate that lands on the viewport centre.</summary>
    public Coordinate GroundCentre { get; }

    /// <summary>
    /// Page Y grows downward: a point 10 m north of the ground centre lands above the viewport
    /// centre.
    /// </summary>
    public PagePoint ToPage(Coordinate coordinate) => new(
        Viewport.Centre.X + Scale.GroundToPage(coordinate.Easting - GroundCentre.Easting),
        Viewport.Centre.Y - Scale.GroundToPage(coordinate.Northing - GroundCentre.Northing));

    /// <summary>
    /// Mirrors ToPage and subtracts on Y for the same flip.
    /// </summary>
    public Coordinate ToGround(PagePoint point) => new(
        GroundCentre.Easting + Scale.PageToGround(point.X - Viewport.Centre.X),
        GroundCentre.Northing - Scale.PageToGround(point.Y - Viewport.Centre.Y));

    /// <summary>The page rectangle a ground extent covers.</summary>
    public PageRect PageExtentOf(BoundingBox extent)
    {
        // Because of the flip, min easting with max northing gives the rectangle's top-left
        // corner.
        PagePoint min = ToPage(new(extent.MinEasting, extent.MaxNorthing));
        PagePoint max = ToPage(new(extent.MaxEasting, extent.MinNorthing));
        return new(min.X, min.Y, max.X - min.X, max.Y - min.Y);
    }
}
