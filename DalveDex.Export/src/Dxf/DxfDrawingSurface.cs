using System.Globalization;
using System.Text.RegularExpressions;
using DalveDex.CAD;
using DalveDex.Core.Styling;
using DalveDex.Rendering;
using DalveDex.Rendering.Skia;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;
using SkiaSharp;
using DxfTextStyle = netDxf.Tables.TextStyle;
using Text = netDxf.Entities.Text;
using TextStyle = DalveDex.Rendering.TextStyle;

namespace DalveDex.Export.Dxf;

/// <summary>
/// Records drawing calls made through <see cref="IDrawingSurface"/> as DXF entities instead of pixels.
/// </summary>
/// <remarks>
/// Screen coordinates are millimetres with the origin at the top-left and y growing downwards (see
/// <see cref="ScreenPoint"/>); DXF is millimetres with y growing upwards. <see
/// cref="unitsPerMillimetre"/> and <see cref="topLeft"/> translate between the two; the default
/// places the top-left at the page height, so y is mirrored.
/// </remarks>
public sealed class DxfDrawingSurface : IDrawingSurface, IDisposable
{
    private readonly Dictionary<string, Layer> layers;
    private readonly double pageHeightMillimetres;
    private readonly SKBitmap measuringBitmap;
    private readonly SKCanvas measuringCanvas;
    private readonly SkiaDrawingSurface measurer;
    private readonly double unitsPerMillimetre;
    private readonly Vector2 topLeft;
    private readonly bool useNominalTextHeight;
    private bool disposed;

    /// <summary>
    /// Builds a recorder for a page whose bottom-left corner is the DXF origin.
    /// </summary>
    /// <param name="size">The page size in millimetres.</param>
    /// <param name="layers">Layers keyed by drawing layer name, from the design system.</param>
    public DxfDrawingSurface(
        ScreenSize size,
        Dictionary<string, Layer> layers,
        bool useNominalTextHeight = false)
        : this(size, layers, 1.0, new Vector2(0.0, size.Height), useNominalTextHeight)
    {
    }

    /// <param name="unitsPerMillimetre">How many DXF units each screen millimetre becomes.</param>
    /// <param name="topLeft">The DXF position of the surface's top-left corner.</param>
    public DxfDrawingSurface(
        ScreenSize size,
        Dictionary<string, Layer> layers,
        double unitsPerMillimetre,
        Vector2 topLeft,
        bool useNominalTextHeight = false)
    {
        ArgumentNullException.ThrowIfNull(layers);
        Size = size;
        this.layers = layers;
        pageHeightMillimetres = size.Height;
        this.unitsPerMillimetre = unitsPerMillimetre;
        this.topLeft = topLeft;
        this.useNominalTextHeight = useNominalTextHeight;
        // A 1×1 bitmap is enough, because the Skia surface is only used to measure text, never to
        // draw it.
        measuringBitmap = new SKBitmap(1, 1, false);
        measuringCanvas = new SKCanvas(measuringBitmap);
        measurer = new SkiaDrawingSurface(measuringCanvas, size);
    }

    public ScreenSize Size { get; }
    private readonly List<EntityObject> entities = new();

    /// <summary>The recorded entities in drawing order; read once the scene has been drawn.</summary>
    public IReadOnlyList<EntityObject> Entities => entities;

    private readonly Dictionary<string, DxfTextStyle> textStyles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Stack<string> layerStack = new();
    public string CurrentLayer { get; private set; } = "0";

    public IDisposable BeginLayer(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Scopes must be disposed in reverse order of nesting, because each one restores whatever
        // is on top of the stack.
        layerStack.Push(CurrentLayer);
        CurrentLayer = name;
        return new LayerScope(this);
    }

    private sealed class LayerScope : IDisposable
    {
        private readonly DxfDrawingSurface owner;
        private bool restored;

        public LayerScope(DxfDrawingSurface owner) => this.owner = owner;

        public void Dispose()
        {
            if (restored)
            {
                return;
            }

            // If the stack is empty, the layer falls back to "0".
            owner.CurrentLayer = owner.layerStack.Count > 0 ? owner.layerStack.Pop() : "0";
            // Disposing twice does not pop a second layer that belongs to an enclosing scope.
            restored = true;
        }
    }

    // DXF has no canvas; the page sheet is the drawing surface itself.
    public void Clear(RgbaColor colour)
    {
    }

    public void DrawLine(ScreenPoint startPoint, ScreenPoint endPoint, StrokeStyle stroke)
        => Record(new Line(ToDxf(startPoint), ToDxf(endPoint)), stroke);

    public void DrawPolyline(ReadOnlySpan<ScreenPoint> points, StrokeStyle stroke, bool close = false)
    {
        // A polyline needs at least two vertices.
        if (points.Length < 2)
        {
            return;
        }

        var vertices = new List<Vector2>(points.Length);
        foreach (var point in points)
        {
            vertices.Add(ToDxf(point));
        }

        Record(new Polyline2D(vertices, close), stroke);
    }

    public void FillPolygon(ReadOnlySpan<ScreenPoint> points, RgbaColor fill)
    {
        // Near-white fills are left out because they match the paper, and fully transparent fills
        // draw nothing. Fewer than three points cannot enclose an area.
        if (IsPaper(fill) || fill.A is 0 || points.Length < 3)
        {
            return;
        }

        // A DXF solid holds at most four corners, so larger rings become a solid hatch.
        if (points.Length > 4)
        {
            var ring = new List<Vector2>(points.Length);
            foreach (var point in points)
            {
                ring.Add(ToDxf(point));
            }

            AddSolidHatch(ring, fill);
            return;
        }

        // DXF solids take a quadrilateral's corners in zigzag order, so an outline-ordered quad
        // needs its last two corners exchanged.
        Solid solid = points.Length == 3
            ? new Solid(ToDxf(points[0]), ToDxf(points[1]), ToDxf(points[2]))
            : new Solid(ToDxf(points[0]), ToDxf(points[1]), ToDxf(points[3]), ToDxf(points[2]));
        solid.Layer = LayerFor(CurrentLayer);
        solid.Color = ToDxfColour(fill);
        entities.Add(solid);
    }

    /// <summary>Maps a colour to DXF; near-black colours become the foreground colour.</summary>
    public static AciColor ToDxfColour(RgbaColor colour)
        => colour.R >= 48 || colour.G >= 48 || colour.B >= 48
            ? new AciColor(colour.R, colour.G, colour.B)
            : new AciColor((short)7); // foreground: black on a light background, white on a dark one

    /// <summary>
    /// All three channels must be above 240 for a colour to count as paper.
    /// </summary>
    private static bool IsPaper(RgbaColor colour) => colour is { R: > 240, G: > 240, B: > 240 };

    public void DrawCircle(ScreenPoint centre, double radius, StrokeStyle? stroke, RgbaColor? fill)
    {
        // A non-positive or non-finite radius records nothing, not even the stroke.
        if (radius <= 0 || !double.IsFinite(radius))
        {
            return;
        }

        // A filled disc is recorded as a closed polyline of two half-circle bulges whose constant
        // width equals the radius, so the band covers the whole disc in one entity. The stroke is
        // laid down on top of it.
        if (fill is { } disc && !IsPaper(disc) && disc.A > 0)
        {
            var thickness = radius * unitsPerMillimetre;
            var dxfCentre = ToDxf(centre);
            var ring = new Polyline2D(
                new[] { new Polyline2DVertex(dxfCentre.X - (thickness / 2), dxfCentre.Y, 1.0), new Polyline2DVertex(dxfCentre.X + (thickness / 2), dxfCentre.Y, 1.0) },
                true)
            {
                SmoothType = PolylineSmoothType.NoSmooth
            };
            ring.SetConstantWidth(thickness);
            ring.Layer = LayerFor(CurrentLayer);
            ring.Color = ToDxfColour(disc);
            entities.Add(ring);
        }

        if (stroke is { } outline)
        {
            Record(new Circle(ToDxf(centre), radius * unitsPerMillimetre), outline);
        }
    }

    public void DrawArc(
        ScreenPoint centre,
        double radius,
        double startRadians,
        double sweepRadians,
        StrokeStyle stroke)
    {
        // Wraps any angle in degrees into the range 0 to 360, including negative ones; for example
        // -90 becomes 270 and 450 becomes 90.
        static double Normalise(double degrees) => ((degrees % 360) + 360) % 360;

        // A zero sweep would give an arc with no extent, so nothing is recorded.
        if (radius <= 0 || sweepRadians is 0)
        {
            return;
        }

        // The screen angles run clockwise because y points down; DXF angles run counter-clockwise,
        // so the ends are swapped as needed for the arc to run counter-clockwise from start to end.
        double dxfStart = -startRadians * 180.0 / Math.PI;
        // The end angle is negated like the start, so a positive, clockwise screen sweep ends
        // below the start in DXF degrees. For example, a start of 0 and a sweep of π/2 give a
        // start of 0° and an end of -90°.
        double dxfEnd = -(startRadians + sweepRadians) * 180.0 / Math.PI;
        double low;
        double high;
        // A positive sweep makes the end the lower DXF angle, so the arc runs from the end up to
        // the start. In the example above it goes from 270° to 0°, the quarter below the x axis.
        if (sweepRadians > 0)
        {
            low = dxfEnd;
            high = dxfStart;
        }
        else
        {
            low = dxfStart;
            high = dxfEnd;
        }

        Record(
            new Arc(ToDxf(centre), radius * unitsPerMillimetre, Normalise(low), Normalise(high)),
            stroke);
    }

    public void DrawRectangle(
        ScreenPoint topLeft,
        ScreenSize size,
        StrokeStyle? stroke,
        RgbaColor? fill)
    {
        // Degenerate rectangles record neither a fill nor an outline.
        if (size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        var bottomRight = new ScreenPoint(topLeft.X + size.Width, topLeft.Y + size.Height);
        // Four corners in outline order; closing the polyline joins the last back to the first.
        List<Vector2> corners = new(capacity: 4)
        {
            ToDxf(topLeft),
            ToDxf(new ScreenPoint(bottomRight.X, topLeft.Y)),
            ToDxf(bottomRight),
            ToDxf(new ScreenPoint(topLeft.X, bottomRight.Y)),
        };

        // A filled rectangle is a solid hatch over the same corners.
        if (fill is { } body && !IsPaper(body) && body.A > 0)
        {
            // The fill is added before the outline, so the outline is drawn on top.
            AddSolidHatch(corners, body);
        }

        if (stroke is { } outline)
        {
            Record(new Polyline2D(corners, true), outline);
        }
    }

    public void DrawText(ScreenPoint origin, string text, TextStyle style)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Heights are scaled by the face's cap height so text reads at its point size on the page,
        // unless useNominalTextHeight keeps the nominal size.
        double ink = useNominalTextHeight ? 1.0 : CapHeightRatio(style.FontFamily, style.Bold, style.Italic);
        // Text height follows the same unit scale as the geometry.
        var height = style.Size * ink * unitsPerMillimetre;
        // Line breaks split the text into separate lines rather than being flattened away.
        var lines = text.Contains('\n')
            ? text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            : new[] { text };
        // The leading stays in screen millimetres, because ToDxf scales the line origin
        // afterwards. Here 1.25 × the size is the gap between lines.
        var leading = style.Size * 1.25;
        for (var line = 0; line < lines.Length; line++)
        {
            // Empty lines still take up their leading, because the offset comes from the line
            // index.
            if (string.IsNullOrEmpty(lines[line]))
            {
                continue;
            }

            // Each line is its own Text entity; successive lines step one leading apart along the
            // style's own text direction.
            var offset = line * leading;
            // Each following line is shifted perpendicular to the text direction. At zero rotation
            // this is straight down the page by the line number × the leading.
            var lineOrigin = new ScreenPoint(
                origin.X + (Math.Sin(style.RotationRadians) * offset),
                origin.Y + (Math.Cos(style.RotationRadians) * offset));
            // The underline code goes in front of the encoded text, so CadText cannot escape it.
            var dxfText = new Text((style.Underline ? "%%u" : string.Empty) + CadText(lines[line]), ToDxf(lineOrigin), height)
            {
                Layer = LayerFor(CurrentLayer),
                Color = ToDxfColour(style.Colour),
                Style = StyleFor(style.FontFamily, style.Bold, style.Italic),
                Rotation = style.RotationRadians * 180.0 / Math.PI,
                // CAD text sits on its baseline at the insertion point; the anchor picks the
                // horizontal alignment along it.
                Alignment = style.Anchor switch
                {
                    TextAnchor.Centre => TextAlignment.BaselineCenter,
                    TextAnchor.Right => TextAlignment.BaselineRight,
                    _ => TextAlignment.BaselineLeft,
                }
            };
            entities.Add(dxfText);
        }
    }

    /// <summary>
    /// Widths come from Skia's metrics, so they match the raster output even though the CAD viewer
    /// may render the font differently.
    /// </summary>
    public double MeasureText(string text, TextStyle style)
        => measurer.MeasureText(text, style);

    private readonly List<DxfPlacedImage> images = new();
    private readonly Dictionary<string, double> capRatios = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Linetype> customLinetypes = new();

    /// <summary>Raster placements recorded by draws, placed in the file by an owning exporter.</summary>
    public IReadOnlyList<DxfPlacedImage> Images => images;

    public void DrawImage(ScreenPoint topLeft, ScreenSize size, ReadOnlyMemory<byte> image)
    {
        if (image.IsEmpty || size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        // DXF places images by their lower-left corner, which is the screen point at the bottom of
        // the image because of the mirrored y axis.
        var lowerLeft = ToDxf(new ScreenPoint(topLeft.X, topLeft.Y + size.Height));
        images.Add(new DxfPlacedImage(
            image,
            lowerLeft,
            size.Width * unitsPerMillimetre,
            size.Height * unitsPerMillimetre,
            LayerFor(CurrentLayer)));
    }

    /// <summary>Cap height as a fraction of the em for a face, read once from real glyph metrics.</summary>
    private double CapHeightRatio(string family, bool bold, bool italic)
    {
        var resolvedFamily = string.IsNullOrWhiteSpace(family) ? "Segoe UI" : family;
        // The key must match the one StyleFor builds, so each face is measured and named the same
        // way.
        var key = resolvedFamily + (bold ? "|B" : string.Empty) + (italic ? "|I" : string.Empty);
        // Cached per face for the life of the export rather than re-shaped for every label.
        if (!capRatios.TryGetValue(key, out var ratio))
        {
            // If no typeface can be resolved, the default typeface is measured instead, so a ratio
            // is always produced.
            using var typeface = SKTypeface.FromFamilyName(
                resolvedFamily,
                bold ? (string.IsNullOrWhiteSpace(family) ? SKFontStyleWeight.SemiBold : SKFontStyleWeight.Bold) : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal,
                italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright) ?? SKTypeface.Default;
            using var font = new SKFont(typeface, 100);
            font.GetFontMetrics(out var metrics);
            // Metrics are read at a 100-unit size, so the cap height divided by 100 is a fraction
            // of the em. A face with no usable cap height falls back to 0.7.
            ratio = metrics.CapHeight > 1f ? metrics.CapHeight / 100.0 : 0.7;
            capRatios[key] = ratio;
        }

        return ratio;
    }

    /// <summary>A solid hatch over a boundary ring, the CAD representation of a filled area.</summary>
    private void AddSolidHatch(List<Vector2> ring, RgbaColor fill)
    {
        var boundary = new HatchBoundaryPath(new[] { new Polyline2D(ring, true) });
        var hatch = new Hatch(HatchPattern.Solid, new[] { boundary }, false)
        {
            Layer = LayerFor(CurrentLayer),
            Color = ToDxfColour(fill)
        };
        entities.Add(hatch);
    }

    private DxfTextStyle StyleFor(string? family, bool bold, bool italic)
    {
        // One text style per face, named from the family with bold and italic suffixes; a bold
        // face of the default family uses its Semibold face instead.
        var resolvedFamily = string.IsNullOrWhiteSpace(family) ? "Segoe UI" : family;
        var key = resolvedFamily + (bold ? "|B" : string.Empty) + (italic ? "|I" : string.Empty);
        if (!textStyles.TryGetValue(key, out var style))
        {
            // A bold face of the default family switches to its Semibold family instead of adding
            // a bold flag. Its name and font style therefore get no bold suffix.
            var useSemibold = bold && string.IsNullOrWhiteSpace(family);
            if (useSemibold)
            {
                resolvedFamily = "Segoe UI Semibold";
            }

            // Only letters, digits and underscores are kept in the style name. If nothing is left,
            // a fixed name is used.
            var safe = new string(resolvedFamily.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
            var name = string.IsNullOrEmpty(safe) ? "PLAN_FONT" : safe;
            name += (bold && !useSemibold ? "_BOLD" : string.Empty) + (italic ? "_ITALIC" : string.Empty);
            var fontStyle = (bold && !useSemibold ? FontStyle.Bold : FontStyle.Regular)
                | (italic ? FontStyle.Italic : FontStyle.Regular);
            style = new DxfTextStyle(name, resolvedFamily, fontStyle);
            textStyles[key] = style;
        }

        return style;
    }

    public void Dispose()
    {
        // Repeated calls to Dispose do nothing.
        if (disposed)
        {
            return;
        }

        // The measurer is disposed before the canvas and bitmap it draws on.
        measurer.Dispose();
        measuringCanvas.Dispose();
        measuringBitmap.Dispose();
        disposed = true;
    }

    /// <summary>
    /// Encodes text for DXF. Non-ASCII glyphs become the unicode escapes the format reserves for
    /// them rather than the bytes of an encoding the reader may not share.
    /// </summary>
    public static string CadText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var builder = new System.Text.StringBuilder(text.Length + 8);
        foreach (var ch in text)
        {
            switch (ch)
            {
                // These three symbols use the DXF percent codes instead of unicode escapes, and
                // FromCadText maps them back.
                case '°':
                    builder.Append("%%d"); // degree
                    continue;
                case '±':
                    builder.Append("%%p"); // plus-minus
                    continue;
                case 'Ø':
                    builder.Append("%%c"); // circled diameter
                    continue;
            }

            if (ch < 0x80)
            {
                builder.Append(ch);
            }
            else
            {
                // Every character outside ASCII is written as four uppercase hex digits after \U+.
                // For example, 'é' becomes \U+00E9.
                builder.Append("\\U+").Append(((int)ch).ToString("X4", CultureInfo.InvariantCulture));
            }
        }

        return builder.ToString();
    }

    /// <summary>Restores real text from its DXF encoding, reversing <see cref="CadText"/>.</summary>
    public static string FromCadText(string cad)
    {
        ArgumentNullException.ThrowIfNull(cad);
        // Underline codes are removed, because DrawText adds them to the front of underlined
        // lines.
        var restored = cad
            .Replace("%%u", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("%%d", "°", StringComparison.OrdinalIgnoreCase)
            .Replace("%%p", "±", StringComparison.OrdinalIgnoreCase)
            .Replace("%%c", "Ø", StringComparison.OrdinalIgnoreCase);
        // Only exactly four hex digits are decoded, which matches what CadText writes.
        return Regex.Replace(restored, @"\\U\+([0-9A-Fa-f]{4})", match =>
            ((char)int.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString());
    }

    /// <summary>The nearest standard lineweight to the width; an invalid or non-positive width gives the thinnest.</summary>
    public static Lineweight NearestLineweight(double millimetres)
    {
        if (!double.IsFinite(millimetres) || millimetres <= 0)
        {
            return Lineweight.W0;
        }

        // The comparison works in hundredths of a millimetre, the same scale as the lineweight
        // enum values. For example, 0.33 mm becomes 33.
        var target = (int)Math.Round(millimetres * 100.0);
        var best = Lineweight.W0;
        var bestDistance = int.MaxValue;
        foreach (var candidate in Enum.GetValues<Lineweight>())
        {
            var value = (int)candidate;
            if (value < 0)
            {
                // ByLayer/ByBlock/Default are not widths the way explicit lineweights are.
                continue;
            }

            var distance = Math.Abs(value - target);
            // The comparison is strict, so on a tie the value listed first in the enum is kept.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }

        return best;
    }

    private static Linetype LinetypeFor(LineStyle style)
    {
        return style switch
        {
            LineStyle.Dashed or LineStyle.LongDashed => Linetype.Dashed,
            LineStyle.Dotted => Linetype.Dot,
            LineStyle.DashDot => Linetype.DashDot,
            _ => Linetype.Continuous,
        };
    }

    private Vector2 ToDxf(ScreenPoint point)
        => new(topLeft.X + (point.X * unitsPerMillimetre), topLeft.Y - (point.Y * unitsPerMillimetre));

    /// <summary>
    /// Layer names missing from the dictionary go on the default layer instead of throwing.
    /// </summary>
    private Layer LayerFor(string name) => layers.TryGetValue(name, out var layer) ? layer : Layer.Default;

    /// <summary>
    /// A custom dash pattern as a DXF linetype, shared by everything stroking with the same pattern.
    /// </summary>
    private Linetype CustomLinetype(IReadOnlyList<double> pattern)
    {
        // Lengths shorter than 0.01 mm are raised to 0.01 so that no segment has zero length. They
        // are then scaled into DXF units.
        var lengths = pattern.Select(v => Math.Max(v, 0.01) * unitsPerMillimetre).ToArray();
        // The name is built from the scaled lengths, so equal patterns share one linetype and
        // different scales get different ones. For example, a pattern of 2.5 and 1 at a scale of 1
        // gives "BRIDADEX_2p5_1".
        var name = "BRIDADEX_" + string.Join("_", lengths.Select(
            v => v.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', 'p')));
        if (!customLinetypes.TryGetValue(name, out var linetype))
        {
            linetype = new Linetype(
                name,
                lengths.Select((v, i) => new LinetypeSimpleSegment(i % 2 == 0 ? v : -v)),
                "BRIDADEX dash pattern");
            customLinetypes[name] = linetype;
        }

        return linetype;
    }

    /// <summary>
    /// Sets an entity's layer, colour, linetype and lineweight from the current layer and the stroke,
    /// then records it.
    /// </summary>
    private void Record(EntityObject entity, StrokeStyle stroke)
    {
        entity.Layer = LayerFor(CurrentLayer);
        entity.Color = ToDxfColour(stroke.Colour);
        // A dash pattern needs at least one dash and one gap. With fewer entries the named line
        // style is used instead.
        entity.Linetype = stroke.DashPattern is { Count: >= 2 } p ? CustomLinetype(p) : LinetypeFor(stroke.Style);
        entity.Lineweight = NearestLineweight(stroke.Width);
        entities.Add(entity);
    }

}
