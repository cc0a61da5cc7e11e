using DalveDex.Core.Styling;

namespace DalveDex.Rendering;

/// <summary>
/// A filled triangle with its apex pointing up, around a centre dot.
/// </summary>
public sealed class TriangleControlSymbol : IControlSymbolStyle
{
    public string Name => "Triangle";

    public void Draw(IDrawingSurface surface, ScreenPoint centre, double size, RgbaColor ink, RgbaColor fill, double strokeWidth)
    {
        ArgumentNullException.ThrowIfNull(surface);

        var radius = size / 2.0;
        // 0.866 is about √3/2, the height of an equilateral triangle with side size. With size 20
        // the height is about 17.3.
        var height = size * 0.866;

        // The apex sits 0.6 of the height above the centre and the base sits 0.4 below it. With
        // size 20 that is about 10.4 above and 6.9 below.
        var points = new[]
        {
            new ScreenPoint(centre.X, centre.Y - (height * 0.6)),
            new ScreenPoint(centre.X + radius, centre.Y + (height * 0.4)),
            new ScreenPoint(centre.X - radius, centre.Y + (height * 0.4)),
        };

        // The fill goes first so the outline is drawn on top and is not half covered.
        surface.FillPolygon(points, fill);
        surface.DrawPolyline(points, new StrokeStyle(ink, strokeWidth), closed: true);

        // Centre dot marks the observed point itself.
        surface.DrawCircle(centre, Math.Max(strokeWidth * 0.8, size * 0.07), stroke: null, fill: ink);
    }
}

/// <summary>
/// A filled triangle with its point down, around a stroked, solid centre mark.
/// </summary>
public sealed class SurveyControlSymbol : IControlSymbolStyle
{
    public string Name => "Survey control";

    public void Draw(IDrawingSurface surface, ScreenPoint centre, double size, RgbaColor ink, RgbaColor fill, double strokeWidth)
    {
        ArgumentNullException.ThrowIfNull(surface);

        // The base is 1.1 × size wide, wider than size. The base lies 0.35 × tip above the centre
        // and the point lies 0.65 × tip below it; size 20 gives 6.65 above and 12.35 below.
        var head = size * 0.55;
        var tip = size * 0.95;

        var points = new[]
        {
            new ScreenPoint(centre.X - head, centre.Y - (tip * 0.35)),
            new ScreenPoint(centre.X + head, centre.Y - (tip * 0.35)),
            new ScreenPoint(centre.X, centre.Y + (tip * 0.65)),
        };

        // The fill goes first so the outline stays on top.
        surface.FillPolygon(points, fill);
        surface.DrawPolyline(points, new StrokeStyle(ink, strokeWidth), closed: true);

        // A solid centre mark.
        surface.DrawCircle(centre, Math.Max(strokeWidth, size * 0.12), stroke: new StrokeStyle(ink, strokeWidth), fill: ink);
    }
}

/// <summary>A plain circle around a centre dot.</summary>
public sealed class CircleControlSymbol : IControlSymbolStyle
{
    public string Name => "Circle";

    public void Draw(IDrawingSurface surface, ScreenPoint centre, double size, RgbaColor ink, RgbaColor fill, double strokeWidth)
    {
        ArgumentNullException.ThrowIfNull(surface);

        // The centre dot is drawn after the filled circle so the fill does not cover it.
        surface.DrawCircle(centre, size / 2d, stroke: new StrokeStyle(ink, strokeWidth), fill: fill);
        // The dot has a floor of 0.8 × stroke width so it stays visible at small sizes. Size 10
        // with stroke 2 gives max(1.6, 0.8) = 1.6.
        surface.DrawCircle(centre, Math.Max(strokeWidth * 0.8, size * 0.08), stroke: null, fill: ink);
    }
}

/// <summary>A circle cut by a horizontal and a vertical line through its centre.</summary>
public sealed class MonumentControlSymbol : IControlSymbolStyle
{
    public string Name => "Monument";

    public void Draw(IDrawingSurface surface, ScreenPoint centre, double size, RgbaColor ink, RgbaColor fill, double strokeWidth)
    {
        ArgumentNullException.ThrowIfNull(surface);

        var radius = size / 2d;
        surface.DrawCircle(centre, radius, stroke: new StrokeStyle(ink, strokeWidth), fill: fill);

        // The lines are drawn after the filled circle so the fill does not hide them, and each
        // spans exactly one diameter.
        var stroke = new StrokeStyle(ink, strokeWidth);
        surface.DrawLine(new ScreenPoint(centre.X - radius, centre.Y), new ScreenPoint(centre.X + radius, centre.Y), stroke);
        surface.DrawLine(new ScreenPoint(centre.X, centre.Y - radius), new ScreenPoint(centre.X, centre.Y + radius), stroke);
    }
}

/// <summary>A stroked X.</summary>
public sealed class CrossControlSymbol : IControlSymbolStyle
{
    public string Name => "Cross";

    public void Draw(IDrawingSurface surface, ScreenPoint centre, double size, RgbaColor ink, RgbaColor fill, double strokeWidth)
    {
        ArgumentNullException.ThrowIfNull(surface);

        var radius = size / 2d;
        var stroke = new StrokeStyle(ink, strokeWidth);

        // The diagonals span a square of side size, so each arm reaches about 0.707 × size from
        // the centre.
        surface.DrawLine(new ScreenPoint(centre.X - radius, centre.Y - radius), new ScreenPoint(centre.X + radius, centre.Y + radius), stroke);
        surface.DrawLine(new ScreenPoint(centre.X - radius, centre.Y + radius), new ScreenPoint(centre.X + radius, centre.Y - radius), stroke);
    }
}

/// <summary>A solid disc.</summary>
public sealed class PillarControlSymbol : IControlSymbolStyle
{
    public string Name => "Pillar";

    public void Draw(IDrawingSurface surface, ScreenPoint centre, double size, RgbaColor ink, RgbaColor fill, double strokeWidth)
    {
        ArgumentNullException.ThrowIfNull(surface);

        // The radius is 0.32 × size, so the disc is 0.64 × size across. Both its outline and its
        // fill use ink.
        surface.DrawCircle(centre, size * 0.32, stroke: new StrokeStyle(ink, strokeWidth), fill: ink);
    }
}

/// <summary>A circle around a centre dot — a traverse station.</summary>
public sealed class TraverseStationSymbol : IControlSymbolStyle
{
    public string Name => "Traverse station";

    public void Draw(IDrawingSurface surface, ScreenPoint centre, double size, RgbaColor ink, RgbaColor fill, double strokeWidth)
    {
        ArgumentNullException.ThrowIfNull(surface);

        surface.DrawCircle(centre, size / 2d, stroke: new StrokeStyle(ink, strokeWidth), fill: fill);
        // This dot has no stroke-width floor, unlike the circle symbol's dot, so it scales down
        // with size.
        surface.DrawCircle(centre, size * 0.22, stroke: null, fill: ink);
    }
}

/// <summary>
/// A filled disc inside an unstroked filled ring, with a spur running left to a short upright
/// and a small arrowhead at the ring.
/// </summary>
public sealed class TertiaryControlSymbol : IControlSymbolStyle
{
    public string Name => "Tertiary";

    public void Draw(IDrawingSurface surface, ScreenPoint centre, double size, RgbaColor ink, RgbaColor fill, double strokeWidth)
    {
        ArgumentNullException.ThrowIfNull(surface);

        // With size 20 and stroke 1, the disc radius is max(1.1, 2.4) = 2.4 and the ring radius is
        // 3.84.
        var discRadius = Math.Max(strokeWidth * 1.1, size * 0.12);
        var ringRadius = discRadius * 1.6;

        // The ring is drawn first and the disc over it, so only a band of fill shows around the
        // ink disc.
        surface.DrawCircle(centre, ringRadius, stroke: null, fill: fill);
        surface.DrawCircle(centre, discRadius, stroke: null, fill: ink);

        var arrowSize = size * 0.22;

        // The spur runs from the left of the ring to its foot, with an upright rising from the foot.
        var ringPoint = new ScreenPoint(centre.X - ringRadius, centre.Y);
        // The spur foot lies 0.75 × size left of the centre, past size / 2, so this symbol reaches
        // beyond its nominal size on the left. The upright rises 0.45 × size.
        var spurFoot = new ScreenPoint(centre.X - (size * 0.75), centre.Y);
        var stemEnd = new ScreenPoint(spurFoot.X, spurFoot.Y - (size * 0.45));

        var stroke = new StrokeStyle(ink, strokeWidth);

        surface.DrawLine(spurFoot, ringPoint, stroke);
        surface.DrawLine(spurFoot, stemEnd, stroke);

        // Arrowhead touching the ring, pointing at it.
        var arrowTop = new ScreenPoint(ringPoint.X - arrowSize, ringPoint.Y - (arrowSize * 0.45));
        // The arrowhead is one arrowSize long and 0.9 × arrowSize tall, with its tip on the ring
        // point.
        var arrowBottom = new ScreenPoint(ringPoint.X - arrowSize, ringPoint.Y + (arrowSize * 0.45));

        var arrow = new[] { ringPoint, arrowTop, arrowBottom };

        // The arrowhead is filled last so it covers the spur's end.
        surface.FillPolygon(arrow, ink);
    }
}

/// <summary>
/// A stroked circle around a filled disc, with four ticks running outward from the circle
/// along the horizontal and vertical axes.
/// </summary>
public sealed class ReferenceControlSymbol : IControlSymbolStyle
{
    public string Name => "Reference control";

    public void Draw(IDrawingSurface surface, ScreenPoint centre, double size, RgbaColor ink, RgbaColor fill, double strokeWidth)
    {
        ArgumentNullException.ThrowIfNull(surface);

        var outerRadius = size * 0.32;
        var innerRadius = Math.Max(strokeWidth * 1.1, size * 0.12);

        surface.DrawCircle(centre, outerRadius, stroke: new StrokeStyle(ink, strokeWidth), fill: fill);
        surface.DrawCircle(centre, innerRadius, stroke: null, fill: ink);

        // The ticks run from the outer circle to 0.55 × size. With size 20 that is from 6.4 to 11,
        // making each tick 4.6 long.
        var tickStart = outerRadius;
        var tickEnd = size * 0.55;
        var stroke = new StrokeStyle(ink, strokeWidth);

        surface.DrawLine(new ScreenPoint(centre.X, centre.Y - tickStart), new ScreenPoint(centre.X, centre.Y - tickEnd), stroke);
        surface.DrawLine(new ScreenPoint(centre.X, centre.Y + tickStart), new ScreenPoint(centre.X, centre.Y + tickEnd), stroke);
        surface.DrawLine(new ScreenPoint(centre.X - tickStart, centre.Y), new ScreenPoint(centre.X - tickEnd, centre.Y), stroke);
        surface.DrawLine(new ScreenPoint(centre.X + tickStart, centre.Y), new ScreenPoint(centre.X + tickEnd, centre.Y), stroke);
    }
}
