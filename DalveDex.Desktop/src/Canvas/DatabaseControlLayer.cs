using DalveDex.Core.Styling;
using DalveDex.Geometry;
using DalveDex.Rendering;
using DalveDex.Survey.Control;

namespace DalveDex.Desktop.Canvas;

/// <summary>
/// The control survey as a map layer: stations within the view drawn with
/// their symbol, highlighted ones ringed and larger, with their name close by
/// when the view is not too busy to carry it.
/// </summary>
public sealed class DatabaseControlLayer
{
    /// <summary>How near a station's mark the cursor has to be to pick it.</summary>
    private const double PickRadiusPixels = 9.0;

    /// <summary>What is drawn at most - the rest are noise at a glance.</summary>
    private const int MostDrawn = 4000;

    /// <summary>The index the stations are looked up in.</summary>
    public ControlIndex? Index { get; set; }

    /// <summary>Whether the layer draws and can be picked.</summary>
    public bool IsVisible { get; set; }

    /// <summary>Ids of the stations drawn ringed and larger.</summary>
    public IReadOnlySet<long> Highlighted { get; set; } = new HashSet<long>();

    /// <summary>The family passed to the index when looking stations up.</summary>
    public string? Family { get; set; }

    /// <summary>
    /// Draws nothing when hidden or without an index.
    /// </summary>
    public void Draw(IDrawingSurface surface, Camera camera)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(camera);
        if (!IsVisible || Index is null)
        { return; }

        RgbaColor ink = RgbaColor.Parse("#1414E6"), paper = RgbaColor.Parse("#FFFFFF"),
            highlight = RgbaColor.Parse("#FF6A00");
        List<IndexedControl> visible = Index.Within(camera.VisibleExtent(), Family)
            .Take(MostDrawn + 1).ToList();
        // More than 400 stations in view is treated as too busy for names; taking one past
        // MostDrawn lets the count exceed the cap without loading every station.
        bool carryText = visible.Count <= 400;
        foreach (IndexedControl control in visible.Take(MostDrawn))
        {
            ScreenPoint at = camera.ToScreen(control.Position);
            bool isHighlighted = Highlighted.Contains(control.Id);
            // A highlighted station is ringed first so its symbol draws over the ring, and it
            // keeps its name even when the view is crowded.
            if (isHighlighted)
            {
                surface.DrawCircle(at, 14, stroke: new StrokeStyle(highlight, 2.5));
            }

            ControlSymbols.Resolve(control.Class.Symbol)
                .Draw(surface, at, isHighlighted ? 16 : 12, ink, paper, 1.3);
            if (carryText || isHighlighted)
            {
                surface.DrawText(new ScreenPoint(at.X + 10, at.Y - 8), control.Name,
                    new TextStyle(ink, 10.5, TextAnchor.Left, isHighlighted, 0, paper));
            }
        }
    }

    /// <summary>The station a screen point lands on, or <c>null</c>.</summary>
    public IndexedControl? HitTest(Camera camera, ScreenPoint at)
    {
        ArgumentNullException.ThrowIfNull(camera);
        if (!IsVisible || Index is null)
        { return null; }

        // The pixel radius is turned into metres at the current zoom, so the pick distance on
        // screen stays the same at every scale.
        double radiusMetres = camera.PixelsToMetres(PickRadiusPixels);
        Coordinate world = camera.ToWorld(at);
        BoundingBox box = BoundingBox.FromCorners(
            new Coordinate(world.Easting - radiusMetres, world.Northing - radiusMetres),
            new Coordinate(world.Easting + radiusMetres, world.Northing + radiusMetres));
        // The box is a square, so a station near a corner can be picked up to about 1.41 times the
        // radius away; the nearest by squared distance wins, and an empty box gives null.
        return Index.Within(box, Family)
            .OrderBy(c => Math.Pow(c.Position.Easting - world.Easting, 2)
                        + Math.Pow(c.Position.Northing - world.Northing, 2))
            .FirstOrDefault();
    }
}
