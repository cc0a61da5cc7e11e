using DalveDex.CAD;
using DalveDex.Core.Styling;
using DalveDex.Layout.Templates;
using DalveDex.Rendering;

namespace DalveDex.Layout.Rendering;

/// <summary>Draws a sheet template's furniture on survey plans — lines, polylines, rectangles,
/// circles, arcs, logos, text fields and placeholder boxes — on-screen and to PDF through the
/// same drawing calls. Template points map onto the live page, and line weights, radii and text
/// heights scale by the template's scale on that page.</summary>
public static class SheetTemplateRenderer
{
    /// <summary>Draw the template's visible entities onto <paramref name="page"/>.
    /// <paramref name="areaInk"/>, when given, colours text that shows the area field.
    /// <paramref name="placeholders"/> draws labelled boxes for logos that are missing or cannot
    /// decode and for north arrow, scale bar and table slots; without it those are not
    /// drawn.</summary>
    public static void Draw(IDrawingSurface surface, PageTransform transform,
        SheetTemplate template, PageRect page, TitleBlockContent title,
        RgbaColor ink, RgbaColor? areaInk = null, bool placeholders = false)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(transform);
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(title);
        // One factor taken from the template's fit on this page scales every weight, radius and
        // text height, so the furniture keeps its proportions on any sheet size.
        var fixedScale = template.ScaleOn(page);
        // Everything drawn below goes into the "TEMPLATE" layer, which is closed when the method
        // returns.
        using var _ = surface.BeginLayer("TEMPLATE");
        foreach (var entity in template.Entities)
        {
            if (entity.Hidden) continue;
            // Plan-ink templates and uncoloured entities draw in the plan's ink; others in their
            // own colour, or the plan's ink where that colour does not parse.
            var drawn = template.UsePlanInk || string.IsNullOrWhiteSpace(entity.Colour)
                ? ink : Parse(entity.Colour, ink);
            var stroke = new StrokeStyle(drawn,
                transform.ToPixels(Math.Max(0.13, entity.LineWeightMillimetres) * fixedScale));
            switch (entity.Kind)
            {
                // Every case needs its minimum point count; an entity with fewer points falls
                // through and nothing is drawn for it.
                case TemplateEntityKind.Line when entity.Points.Count >= 2:
                    surface.DrawLine(
                        transform.ToScreen(template.ToPage(entity.Points[0], page)),
                        transform.ToScreen(template.ToPage(entity.Points[1], page)), stroke);
                    break;
                case TemplateEntityKind.Polyline when entity.Points.Count >= 2:
                    surface.DrawPolyline(
                        entity.Points.Select(p => transform.ToScreen(template.ToPage(p, page))).ToArray(),
                        stroke, entity.Closed);
                    break;
                case TemplateEntityKind.Rectangle when entity.Points.Count >= 2:
                    {
                        // The two corners may be in any order; the polyline joins them through the
                        // other two corners either way.
                        var a = template.ToPage(entity.Points[0], page);
                        var b = template.ToPage(entity.Points[1], page);
                        surface.DrawPolyline([
                            transform.ToScreen(a),
                            transform.ToScreen(new PagePoint(b.X, a.Y)),
                            transform.ToScreen(b),
                            transform.ToScreen(new PagePoint(a.X, b.Y))], stroke, closed: true);
                        break;
                    }
                case TemplateEntityKind.Logo when entity.Points.Count >= 2:
                    {
                        var first = template.ToPage(entity.Points[0], page);
                        var second = template.ToPage(entity.Points[1], page);
                        // Normalised so corners given in any order still make a box of positive
                        // size.
                        var box = new PageRect(
                            Math.Min(first.X, second.X), Math.Min(first.Y, second.Y),
                            Math.Abs(second.X - first.X), Math.Abs(second.Y - first.Y));
                        var (point, size) = transform.ToScreen(box);
                        byte[]? bytes = null;
                        if (!string.IsNullOrWhiteSpace(entity.Image))
                        {
                            // Bad base64 is treated the same as no image, so one broken logo
                            // cannot stop the whole template from drawing.
                            try { bytes = Convert.FromBase64String(entity.Image); }
                            catch (FormatException) { bytes = null; }
                        }
                        if (bytes is { Length: > 0 }) surface.DrawImage(point, size, bytes);
                        else if (placeholders) Placeholder(surface, transform, box, "LOGO");
                        break;
                    }
                // Placeholder-only kinds: drawn only when placeholders are requested.
                case TemplateEntityKind.NorthArrow or TemplateEntityKind.ScaleBar
                    or TemplateEntityKind.CoordinateTable or TemplateEntityKind.BearingDistanceTable
                    when placeholders && entity.Points.Count >= 2:
                    {
                        var first = template.ToPage(entity.Points[0], page);
                        var second = template.ToPage(entity.Points[1], page);
                        var box = new PageRect(
                            Math.Min(first.X, second.X), Math.Min(first.Y, second.Y),
                            Math.Abs(second.X - first.X), Math.Abs(second.Y - first.Y));
                        // A north arrow slot with a chosen style draws that arrow instead of
                        // the labelled box.
                        if (entity.Kind == TemplateEntityKind.NorthArrow &&
                            NorthArrowStyles.OverrideName(template.NorthArrowStyle) is { } northStyle)
                        {
                            // Drawn in the plan's ink, not the entity's colour.
                            NorthArrowStyles.Resolve(northStyle).Draw(surface, transform, box, ink, 0.3);
                            break;
                        }
                        Placeholder(surface, transform, box, entity.Kind switch
                        {
                            TemplateEntityKind.NorthArrow => "NORTH ARROW",
                            TemplateEntityKind.ScaleBar => "SCALE BAR",
                            TemplateEntityKind.BearingDistanceTable => "BEARINGS / DISTANCES",
                            _ => "COORDINATES",
                        });
                        break;
                    }
                case TemplateEntityKind.Circle when entity.Points.Count >= 1:
                    surface.DrawCircle(
                        transform.ToScreen(template.ToPage(entity.Points[0], page)),
                        transform.ToPixels(entity.RadiusMillimetres * fixedScale), stroke);
                    break;
                case TemplateEntityKind.Arc when entity.Points.Count >= 1:
                    {
                        // DXF arc angles run counter-clockwise with y up; the drawing surface
                        // runs clockwise in y-down screen space, so the angles are negated. The
                        // sweep is normalised to [0, 360) so a reversed arc still sweeps the
                        // right way round.
                        double Radians(double degrees) => -degrees * Math.PI / 180;
                        // For example, a start of 350 and an end of 10 gives (−340 % 360 + 360) %
                        // 360 = 20 degrees, not −340.
                        var sweep = ((entity.EndAngle - entity.StartAngle) % 360 + 360) % 360;
                        surface.DrawArc(
                            transform.ToScreen(template.ToPage(entity.Points[0], page)),
                            transform.ToPixels(entity.RadiusMillimetres * fixedScale),
                            Radians(entity.StartAngle), -sweep * Math.PI / 180, stroke);
                        break;
                    }
                case TemplateEntityKind.Text when entity.Points.Count >= 1:
                    {
                        // Text showing the area field takes the area ink when one is given.
                        if (areaInk is { } area &&
                            (string.Equals(entity.Field, "AREA", StringComparison.OrdinalIgnoreCase) ||
                             entity.Text.Contains("{AREA}", StringComparison.OrdinalIgnoreCase)))
                            drawn = area;
                        var value = TemplateFields.Resolve(entity, title);
                        // Fields that resolve to empty text draw nothing at all, not even an
                        // underline.
                        if (value.Length == 0) break;
                        var anchor = entity.Alignment switch
                        {
                            "Centre" => TextAnchor.Centre,
                            "Right" => TextAnchor.Right,
                            _ => TextAnchor.Left,
                        };
                        // Text height scales with the template on this page; an empty font name
                        // leaves the face to the surface.
                        var style = new TextStyle(
                            drawn,
                            transform.ToPixels(Math.Max(0.5, entity.TextHeightMillimetres) * fixedScale),
                            anchor, entity.Bold,
                            RotationRadians: entity.Rotation * Math.PI / 180,
                            FontFamily: string.IsNullOrWhiteSpace(entity.Font) ? null : entity.Font,
                            Italic: entity.Italic,
                            Underline: entity.Underline && entity.Rotation == 0 && value.Length > 0);
                        var point = transform.ToScreen(template.ToPage(entity.Points[0], page));
                        surface.DrawText(point, value, style);
                        break;
                    }
            }
        }
    }

    /// <summary>Draw a labelled dashed box showing what belongs where.</summary>
    private static void Placeholder(IDrawingSurface surface, PageTransform transform, PageRect box, string label)
    {
        var ink = RgbaColor.Parse("#7A8699");
        var (point, size) = transform.ToScreen(box);
        // A fixed one-pixel dashed line in a fixed grey, so placeholders look the same at any zoom
        // and with any ink.
        surface.DrawRectangle(point, size, new StrokeStyle(ink, 1, LineStyle.Dashed), null);
        surface.DrawText(
            new ScreenPoint(point.X + size.Width / 2, point.Y + size.Height / 2 + 4),
            label,
            new TextStyle(ink, Math.Clamp(size.Height * 0.25, 7, 12), TextAnchor.Centre));
    }

    /// <summary>
    /// A colour that does not parse falls back to the plan's ink and does not throw.
    /// </summary>
    private static RgbaColor Parse(string hex, RgbaColor fallback)
    {
        try { return RgbaColor.Parse(hex); } catch (FormatException) { return fallback; }
    }
}
