using DalveDex.Geometry;

namespace DalveDex.Rendering;

/// <summary>
/// A pixel position within the map canvas. Origin at the top-left, X to the right, Y down.
/// </summary>
/// <remarks>
/// This is a rendering type, deliberately not <see cref="DalveDex.Geometry.Coordinate"/>: a
/// <c>Coordinate</c> is a position on the ground (metres); a <c>ScreenPoint</c> is a
/// position on a particular canvas (pixels). Keeping them as separate
/// types makes it a compile error to hand one where the other is expected.
/// </remarks>
public readonly record struct ScreenPoint(double X, double Y);

/// <summary>
/// Drawable area in screen (pixel) units.
/// </summary>
/// <param name="Width">Pixels horizontally.</param>
/// <param name="Height">Pixels vertically.</param>
public readonly record struct ScreenSize(double Width, double Height)
{
    /// <summary>
    /// True once the area has a real, non-zero width and height.
    /// </summary>
    public bool IsUsable => Width > 0 && Height > 0;
}

/// <summary>
/// Maps between world coordinates (metres) and screen coordinates, and owns the zoom.
/// </summary>
public sealed class Camera
{
    /// <summary>
    /// Lower bound on zoom, so PixelsPerMetre stays strictly positive and the divisions in ToWorld,
    /// PixelsToMetres and PanByPixels never divide by zero.
    /// </summary>
    private const double MinimumPixelsPerMetre = 1e-6;

    /// <summary>
    /// Upper bound on zoom; SetZoom clamps every zoom change into this range.
    /// </summary>
    private const double MaximumPixelsPerMetre = 1e7;

    // Ground width, in metres, fitted across the usable viewport when the extent is a single point.
    private const double DegenerateExtentMetres = 20.0;

    private Coordinate centre;

    /// <summary>
    /// The current drawable area.
    /// </summary>
    public ScreenSize Viewport { get; set; }

    /// <summary>The map coordinate currently at the centre of the viewport.</summary>
    public Coordinate Centre => centre;

    /// <summary>
    /// Zoom: canvas pixels per world metre.
    /// </summary>
    public double PixelsPerMetre => pixelsPerMetre;

    /// <summary>
    /// Starting zoom. At 1 pixel per metre, RepresentativeFraction is 96 / 0.0254 ≈ 3780, shown as
    /// about 1:3780.
    /// </summary>
    private double pixelsPerMetre = 1.0;

    /// <summary>
    /// The equivalent of a chart's <c>1:n</c> label at the current zoom, assuming 96 pixels per inch.
    /// </summary>
    public double RepresentativeFraction => 96d / (0.0254 * pixelsPerMetre);

    /// <summary>World → screen. Y is flipped here and nowhere else.</summary>
    public ScreenPoint ToScreen(Coordinate coordinate) =>
        new(
            ((coordinate.Easting - centre.Easting) * pixelsPerMetre) + (Viewport.Width / 2),
            (Viewport.Height / 2) - ((coordinate.Northing - centre.Northing) * pixelsPerMetre));

    /// <summary>Screen → world. The exact inverse of <see cref="ToScreen"/>.</summary>
    public Coordinate ToWorld(ScreenPoint point) =>
        new(
            centre.Easting + ((point.X - (Viewport.Width / 2)) / pixelsPerMetre),
            centre.Northing + (((Viewport.Height / 2) - point.Y) / pixelsPerMetre));

    /// <summary>The world extent currently on screen.</summary>
    public BoundingBox VisibleExtent() =>
        BoundingBox.FromCorners(
            ToWorld(new ScreenPoint(0, Viewport.Height)),
            ToWorld(new ScreenPoint(Viewport.Width, 0)));

    /// <summary>
    /// Metres to canvas pixels at the current zoom.
    /// </summary>
    public double MetresToPixels(double metres) => metres * pixelsPerMetre;

    /// <summary>Canvas pixels back to land metres at the current zoom. Exact inverse of <see cref="MetresToPixels"/>.</summary>
    public double PixelsToMetres(double pixels) => pixels / pixelsPerMetre;

    /// <summary>Pan by a screen-space drag delta, in pixels.</summary>
    public void PanByPixels(double deltaX, double deltaY)
    {
        // Content follows the pointer: dragging right moves the centre west. Dragging down
        // (positive screen Y) moves it north, because screen Y grows downward.
        centre = new Coordinate(
            centre.Easting - (deltaX / pixelsPerMetre),
            centre.Northing + (deltaY / pixelsPerMetre));
    }

    /// <summary>
    /// Centre the viewport on a world coordinate, dropping its elevation.
    /// </summary>
    public void CentreOn(Coordinate coordinate) => centre = coordinate.WithoutElevation();

    /// <summary>
    /// Zoom about a screen position, so that the world point under <paramref name="anchor"/>
    /// stays under it.
    /// </summary>
    public void ZoomAbout(double factor, ScreenPoint anchor)
    {
        // Same rule as SetZoom: a NaN, infinite, zero or negative factor leaves the camera
        // unchanged.
        if (!double.IsFinite(factor) || factor <= 0)
        {
            return;
        }

        // This must be read before SetZoom, because afterwards the same pixel maps to a different
        // ground point.
        var anchorWorld = ToWorld(anchor);

        SetZoom(pixelsPerMetre * factor);

        // This is read after the zoom is applied, so the compensation still holds when SetZoom
        // clamped the factor.
        var anchorWorldAfter = ToWorld(anchor);

        // Compensate so the anchored world point did not move across the viewport.
        centre = new Coordinate(
            centre.Easting + (anchorWorld.Easting - anchorWorldAfter.Easting),
            centre.Northing + (anchorWorld.Northing - anchorWorldAfter.Northing));
    }

    /// <summary>Zoom about the viewport centre.</summary>
    public void Zoom(double factor) => ZoomAbout(factor, new ScreenPoint(Viewport.Width / 2, Viewport.Height / 2));

    /// <summary>
    /// Fit a world extent into the viewport with a margin. <paramref name="marginFraction"/> of the
    /// viewport is left empty on every edge.
    /// </summary>
    public void ZoomTo(BoundingBox extent, double marginFraction = 0.10)
    {
        if (!Viewport.IsUsable)
        {
            // Nothing to fit into yet.
            return;
        }

        // A margin above 0.4 would leave less than 20% of the viewport, or a negative usable size.
        // A margin of 0.10 on 1000 px leaves 800 px.
        marginFraction = Math.Clamp(marginFraction, 0, 0.4);

        var usableWidth = Viewport.Width * (1 - (2 * marginFraction));
        var usableHeight = Viewport.Height * (1 - (2 * marginFraction));

        // An axis with no positive extent, such as the height of a horizontal line, gives no
        // constraint; infinity lets Math.Min take the other axis.
        var zoomX = extent.Width > 0 ? usableWidth / extent.Width : double.PositiveInfinity;
        var zoomY = extent.Height > 0 ? usableHeight / extent.Height : double.PositiveInfinity;
        var zoom = Math.Min(zoomX, zoomY);

        // Usable 800×600 px gives 600 / 20 = 30 pixels per metre.
        if (!double.IsFinite(zoom))
        {
            // Both extents are degenerate (a single point): zoom to a useful working level.
            zoom = Math.Min(usableWidth, usableHeight) / DegenerateExtentMetres;
        }

        SetZoom(zoom);
        centre = extent.Centre;
    }

    /// <summary>
    /// Make a world point visible. Nothing changes when the zoom is already useful and the point is
    /// well inside the view; otherwise the point becomes centred, and the zoom is reset when the
    /// viewport width is outside the useful range. Returns whether the camera moved.
    /// </summary>
    public bool EnsureVisible(
        Coordinate point,
        double edgeMarginFraction = 0.15,
        double usefulMinimumWidthMetres = 30d,
        double usefulMaximumWidthMetres = 3000d,
        double preferredWidthMetres = 200d)
    {
        // A non-finite point would put NaN or infinity into the centre.
        if (!Viewport.IsUsable || !double.IsFinite(point.Easting) || !double.IsFinite(point.Northing))
        {
            return false;
        }

        // Ground width on screen; for example, 1000 px at 2 pixels per metre is 500 m, which lies
        // inside the default 30–3000 m range.
        var viewportWidthMetres = Viewport.Width / pixelsPerMetre;
        var usefulZoom = viewportWidthMetres >= usefulMinimumWidthMetres
            && viewportWidthMetres <= usefulMaximumWidthMetres;

        var screen = ToScreen(point);
        // Margins are taken per axis: 0.15 of 1000×600 px gives 150 px horizontally and 90 px
        // vertically.
        var edgeMarginX = Viewport.Width * edgeMarginFraction;
        var edgeMarginY = Viewport.Height * edgeMarginFraction;
        var wellInside = screen.X >= edgeMarginX
            && screen.X <= Viewport.Width - edgeMarginX
            && screen.Y >= edgeMarginY
            && screen.Y <= Viewport.Height - edgeMarginY;

        if (usefulZoom && wellInside)
        {
            return false;
        }

        // When the zoom is already useful and the point is only near an edge, the zoom is kept and
        // the point is just recentred. With the defaults, 1000 px across 200 m gives 5 pixels per
        // metre.
        if (!usefulZoom)
        {
            // Fit the preferred width across the viewport.
            SetZoom(Viewport.Width / preferredWidthMetres);
        }

        // As in CentreOn, the elevation is dropped so the centre stays two-dimensional.
        centre = point.WithoutElevation();
        return true;
    }

    /// <summary>
    /// Force a specific zoom level, clamped to the usable range. Non-finite or non-positive values
    /// are ignored.
    /// </summary>
    public void SetZoom(double newPixelsPerMetre)
    {
        if (!double.IsFinite(newPixelsPerMetre) || newPixelsPerMetre <= 0)
        {
            return;
        }

        pixelsPerMetre = Math.Clamp(newPixelsPerMetre, MinimumPixelsPerMetre, MaximumPixelsPerMetre);
    }
}
