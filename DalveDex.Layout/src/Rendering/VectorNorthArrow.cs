/*
 * Draws one of several vector north-arrow designs, picked by the ArrowShape given to the
 * constructor. Every shape places an "N" near the top of the bounds and builds its outline from
 * points given as fractions of the arrow width and the bounds height.
 */
using DalveDex.Core.Styling;
using DalveDex.Rendering;

namespace DalveDex.Layout.Rendering;

/// <summary>A north arrow drawn from simple vector shapes.</summary>
internal sealed class VectorNorthArrow : INorthArrowStyle
{
    private readonly string name;
    private readonly ArrowShape shape;

    public VectorNorthArrow(string name, ArrowShape shape)
    {
        this.name = name;
        this.shape = shape;
    }

    public string Name => name;

    public void Draw(IDrawingSurface surface, PageTransform transform, PageRect bounds, RgbaColor ink, double ruleWidthMillimetres)
    {
        if (!bounds.IsUsable)
            return;

        // Caps the width at 64% of the height so a wide box does not stretch the arrow; a 20 by 10
        // box gives width 6.4.
        double width = Math.Min(bounds.Width, bounds.Height * 0.64);
        var stroke = new StrokeStyle(ink, transform.ToPixels(ruleWidthMillimetres));
        // x is a signed fraction of the width from the centre line, y a fraction of the height
        // from the top; in a 20 by 10 box at the origin, Point(0.42, 0.58) maps the page point
        // (12.688, 5.8).
        ScreenPoint Point(double x, double y) => transform.ToScreen(new PagePoint(bounds.Centre.X + (width * x), bounds.Y + (bounds.Height * y)));
        // Fills before stroking so the outline stays visible over the fill.
        void Draw(bool fill, ScreenPoint[] points)
        {
            if (fill)
                surface.FillPolygon(points, ink);
            surface.DrawPolyline(points, stroke, true);
        }

        surface.DrawText(Point(0, 0.18), "N", new TextStyle(ink, transform.ToPixels(bounds.Height * 0.19), TextAnchor.Centre, Bold: true));
        var head = Point(0, 0.27);
        var tail = Point(0, 0.96);
        var left = Point(-0.42, 0.58);
        var right = Point(0.42, 0.58);

        switch (shape)
        {
            case ArrowShape.Compass:
            case ArrowShape.Rose:
                surface.DrawCircle(Point(0, 0.62), transform.ToPixels(width * 0.43), stroke);
                // Rose adds a diamond across the circle.
                if (shape == ArrowShape.Rose)
                    Draw(false, [Point(-0.49, 0.62), Point(0, 0.52), Point(0.49, 0.62), Point(0, 0.72)]);
                // Filling only the right half gives the two-tone needle.
                Draw(true, [head, Point(0.17, 0.62), tail]);
                Draw(false, [head, Point(-0.17, 0.62), tail]);
                break;
            case ArrowShape.Double:
                surface.DrawLine(Point(-0.08, 0.56), Point(-0.08, 0.96), stroke);
                surface.DrawLine(Point(0.08, 0.56), Point(0.08, 0.96), stroke);
                Draw(false, [head, right, left]);
                break;
            case ArrowShape.Filled:
            case ArrowShape.Outline:
                Draw(shape == ArrowShape.Filled, [head, Point(0.42, 0.88), Point(-0.42, 0.88)]);
                break;
            case ArrowShape.Modern:
                Draw(true, [head, Point(0.44, 0.84), Point(0, 0.68), Point(-0.44, 0.84)]);
                break;
            // Reached by Open, Simple and any other shape.
            default:
                surface.DrawLine(head, tail, stroke);
                // Simple uses shorter barbs ending higher up; other shapes use the wider wing
                // points.
                surface.DrawPolyline(shape == ArrowShape.Simple
                    ? [Point(-0.24, 0.46), head, Point(0.24, 0.46)]
                    : [left, head, right], stroke, false);
                break;
        }
    }
}
