using System.Linq;
using DalveDex.Core.Styling;
using DalveDex.Rendering;

namespace DalveDex.Layout.Rendering;

/// <summary>Draws the classic survey north arrow.</summary>
public sealed class ClassicNorthArrow : INorthArrowStyle
{
    public string Name => "Classic";

    public void Draw(IDrawingSurface surface, PageTransform transform, PageRect bounds, RgbaColor ink, double ruleWidthMillimetres)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(transform);
        if (!bounds.IsUsable) return;

        // The top 22% of the box holds the letter and the arrow fills the rest. On a 20 mm box the
        // letter band is 4.4 mm and the arrow 15.6 mm.
        double letterHeight = bounds.Height * 0.22;
        var arrowBounds = new PageRect(bounds.X, bounds.Y + letterHeight, bounds.Width, bounds.Height - letterHeight);
        double centreX = arrowBounds.Centre.X;
        double halfWidth = arrowBounds.Width / 2d;
        var top = new PagePoint(centreX, arrowBounds.Y);
        var bottom = new PagePoint(centreX, arrowBounds.Bottom);
        // Both notch points lie 28% of the arrow height above its bottom, so the point where the
        // sides meet sits below the widest part.
        var notchLeft = new PagePoint(centreX - halfWidth, arrowBounds.Bottom - arrowBounds.Height * 0.28);
        var notchRight = new PagePoint(centreX + halfWidth, arrowBounds.Bottom - arrowBounds.Height * 0.28);
        double stroke = transform.ToPixels(ruleWidthMillimetres);

        var rightHalf = new[] { transform.ToScreen(top), transform.ToScreen(notchRight), transform.ToScreen(bottom) };
        var leftHalf = new[] { transform.ToScreen(top), transform.ToScreen(notchLeft), transform.ToScreen(bottom) };
        // Only the right half is filled; both halves are then outlined so the hollow left half
        // keeps a visible edge.
        surface.FillPolygon(rightHalf, ink);
        surface.DrawPolyline(rightHalf, new StrokeStyle(ink, stroke), true);
        surface.DrawPolyline(leftHalf, new StrokeStyle(ink, stroke), true);

        var letterStyle = new TextStyle(ink, transform.ToPixels(letterHeight * 0.95), TextAnchor.Centre, Bold: true);
        // The "N" stands centred on a baseline at 85% of the band, above the arrow.
        surface.DrawText(transform.ToScreen(new PagePoint(centreX, bounds.Y + letterHeight * 0.85)), "N", letterStyle);
    }
}

/// <summary>Draws the charting north arrow.</summary>
public sealed class ChartingNorthArrow : INorthArrowStyle
{
    public string Name => "Charting";

    public void Draw(IDrawingSurface surface, PageTransform transform, PageRect bounds, RgbaColor ink, double ruleWidthMillimetres)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(transform);
        if (!bounds.IsUsable) return;

        double centreX = bounds.Centre.X;
        // The head and barb sizes scale with the height only, so a wide box does not widen the
        // head.
        double headHeight = bounds.Height * 0.32;
        var stroke = new StrokeStyle(ink, transform.ToPixels(ruleWidthMillimetres));

        // The meridian line, then the solid head at the top; the tail is a short barb
        // drawn across the line below it.
        surface.DrawLine(transform.ToScreen(new PagePoint(centreX, bounds.Y)),
                         transform.ToScreen(new PagePoint(centreX, bounds.Bottom)), stroke);

        var head = new[]
        {
            transform.ToScreen(new PagePoint(centreX, bounds.Y)),
            transform.ToScreen(new PagePoint(centreX + headHeight * 0.42, bounds.Y + headHeight)),
            transform.ToScreen(new PagePoint(centreX, bounds.Y + headHeight * 0.8)),
        };
        // The head sits only on the right of the meridian; its third point at 80% of the head
        // height forms the notch.
        surface.FillPolygon(head, ink);

        var tail = new[]
        {
            transform.ToScreen(new PagePoint(centreX - headHeight * 0.30, bounds.Y + bounds.Height * 0.62)),
            transform.ToScreen(new PagePoint(centreX + headHeight * 0.30, bounds.Y + bounds.Height * 0.48)),
        };
        surface.DrawLine(tail[0], tail[1], stroke);
    }
}

/// <summary>
/// The north-arrow designs available on the sheet, together with the choices a layout or
/// a settings row offers. <c>Use default</c> refers to the default setting; pick a named
/// style to override it for one layout.
/// </summary>
public static class NorthArrowStyles
{
    /// <summary>
    /// The order here is the dropdown order. The first entry is also the fallback used by Resolve.
    /// </summary>
    private static readonly INorthArrowStyle[] Styles =
    [
        new ClassicNorthArrow(),
        new ChartingNorthArrow(),
        new VectorNorthArrow("Classic Compass", ArrowShape.Compass),
        new VectorNorthArrow("Minimal Straight", ArrowShape.Open),
        new VectorNorthArrow("Double Line", ArrowShape.Double),
        new VectorNorthArrow("Filled Triangle", ArrowShape.Filled),
        new VectorNorthArrow("Outline Triangle", ArrowShape.Outline),
        new VectorNorthArrow("Compass Rose", ArrowShape.Rose),
        new VectorNorthArrow("Modern Geometric", ArrowShape.Modern),
        new VectorNorthArrow("Simple N", ArrowShape.Simple),
    ];

    /// <summary>The value a layout carries when it does not override the arrow.</summary>
    public const string Inherited = "Use default";

    /// <summary>
    /// "Use default" comes first and is not a style, so Resolve falls back to the first style for
    /// it rather than matching it.
    /// </summary>
    public static IReadOnlyList<string> Choices { get; } =
        [Inherited, .. Styles.Select(style => style.Name)];

    /// <summary>
    /// The value to persist for a design name: the matching built-in style's own name,
    /// or <c>null</c> when the name is unknown so stale data resolves to the default
    /// instead of writing a name the application ignores.
    /// </summary>
    public static string? OverrideName(string name)
        => Styles.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))?.Name;

    /// <summary>The built-in styles, in the order they appear in the dropdown.</summary>
    public static IReadOnlyList<INorthArrowStyle> All => Styles;

    /// <summary>The style with the given name, falling back to the default so a renamed or missing design still draws something.</summary>
    public static INorthArrowStyle Resolve(string name)
        => Styles.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) ?? Styles[0];
}
