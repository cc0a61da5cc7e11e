/*
 * Implements IDrawingSurface by appending WPF drawing commands to a caller-supplied DrawingContext
 * in call order, so later calls paint over earlier ones. Each call turns screen points, colours
 * and stroke styles into frozen WPF brushes, pens and StreamGeometry on the spot. Text goes
 * through Format to become FormattedText, with anchoring, optional rotation, halo and underline
 * applied around it. The only state kept is the context, the size, pixelsPerDip and two cached
 * typefaces.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalveDex.CAD;
using DalveDex.Core.Styling;
using DalveDex.Rendering;
using Point = System.Windows.Point;

namespace DalveDex.Desktop.Printing;

/// <summary>Draws to a retained WPF visual for on-screen printer preview.</summary>
public sealed class WpfDrawingSurface : IDrawingSurface
{
    private readonly DrawingContext context;
    private readonly Typeface regular;
    private readonly Typeface bold;
    private readonly double pixelsPerDip;
    public WpfDrawingSurface(DrawingContext context, ScreenSize size, double pixelsPerDip = 1.0)
    {
        ArgumentNullException.ThrowIfNull(context);
        this.context = context;
        Size = size;
        // A zero or negative value falls back to 1.0; the value is later passed to every
        // FormattedText.
        this.pixelsPerDip = pixelsPerDip <= 0 ? 1.0 : pixelsPerDip;
        // These cached typefaces are only used when a style names no font family and is not
        // italic; the bold one is SemiBold, unlike the Bold weight Format builds otherwise.
        regular = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        bold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    }

    public ScreenSize Size { get; }

    /// <summary>
    /// Fills a rectangle over the whole Size rather than erasing, so a translucent colour blends
    /// with whatever was drawn before.
    /// </summary>
    public void Clear(RgbaColor colour) => context.DrawRectangle(Brush(colour), null, new(0, 0, Size.Width, Size.Height));
    public void DrawLine(ScreenPoint startPoint, ScreenPoint endPoint, StrokeStyle stroke) => context.DrawLine(Pen(stroke), Point(startPoint), Point(endPoint));
    public void DrawPolyline(ReadOnlySpan<ScreenPoint> points, StrokeStyle stroke, bool close = false)
    {
        // Path reads points[0], so an empty span must never reach it; a single point draws
        // nothing.
        if (points.Length < 2) return;
        context.DrawGeometry(null, Pen(stroke), Path(points, close));
    }
    public void FillPolygon(ReadOnlySpan<ScreenPoint> points, RgbaColor fill)
    {
        // A fill needs at least three points to enclose an area; the path is always closed.
        if (points.Length < 3) return;
        context.DrawGeometry(Brush(fill), null, Path(points, true));
    }
    /// <summary>
    /// Either stroke or fill may be null; with both null nothing visible is drawn.
    /// </summary>
    public void DrawCircle(ScreenPoint centre, double radius, StrokeStyle? stroke, RgbaColor? fill)
        => context.DrawEllipse(fill is { } f ? Brush(f) : null, stroke is { } s ? Pen(s) : null, Point(centre), radius, radius);
    public void DrawRectangle(ScreenPoint topLeft, ScreenSize size, StrokeStyle? stroke, RgbaColor? fill)
        => context.DrawRectangle(fill is { } f ? Brush(f) : null, stroke is { } s ? Pen(s) : null, new(topLeft.X, topLeft.Y, Math.Max(0, size.Width), Math.Max(0, size.Height)));

    public void DrawImage(ScreenPoint topLeft, ScreenSize size, ReadOnlyMemory<byte> image)
    {
        if (image.IsEmpty || size.Width <= 0 || size.Height <= 0) return;
        try
        {
            var source = new BitmapImage();
            source.BeginInit();
            // OnLoad reads all bytes during EndInit, so the stream is not needed afterwards and
            // the frozen image can be reused.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.StreamSource = new MemoryStream(image.ToArray());
            source.EndInit();
            source.Freeze();
            // Letterbox preserves the logo's artwork instead of distorting it to
            // the configured placement rectangle.
            var scale = Math.Min(size.Width / source.Width, size.Height / source.Height);
            // Example: a 200x100 image in a 100x100 box gives scale min(0.5, 1) = 0.5, so it is
            // drawn 100x50 and moved down 25 to centre it.
            var width = source.Width * scale;
            var height = source.Height * scale;
            context.DrawImage(source, new(
                topLeft.X + (size.Width - width) / 2, topLeft.Y + (size.Height - height) / 2,
                width, height));
        }
        catch (Exception exception) when (exception is
            NotSupportedException or IOException or FileFormatException or ArgumentException) { }
    }

    public void DrawText(ScreenPoint origin, string text, TextStyle style)
    {
        if (string.IsNullOrEmpty(text)) return;
        var formatted = Format(text, style);
        // Example: text 40 wide anchored Right at x = 100 starts at x = 60; Centre would start at
        // 80, any other anchor at 100.
        var x = origin.X - style.Anchor switch
        {
            TextAnchor.Centre => formatted.Width / 2,
            TextAnchor.Right => formatted.Width,
            _ => 0
        };
        // Subtracting the baseline makes origin.Y the text baseline rather than the top of the
        // text box.
        var y = origin.Y - formatted.Baseline;
        // The angle is negated and turned into degrees, so π/2 radians becomes -90 degrees, which
        // in WPF's y-down space turns the text anticlockwise.
        var rotated = style.RotationRadians != 0;
        if (rotated)
        {
            // Rotated text turns about its origin point. The alignment offset
            // above remains in local space.
            context.PushTransform(new RotateTransform(
                -style.RotationRadians * 180 / Math.PI,
                origin.X, origin.Y));
        }
        // The halo is a 3-unit outline of the glyph shapes drawn before the text so the fill sits
        // on top; a fully transparent halo is skipped.
        if (style.Halo is { A: > 0 })
        {
            context.DrawGeometry(null, new(Brush(style.Halo.Value), 3), formatted.BuildGeometry(new Point(x, y)));
        }
        context.DrawText(formatted, new(x, y));
        if (style.Underline)
        {
            // Example: size 12 gives a 0.72 thick bar centred 2.16 below the baseline; small sizes
            // keep a 0.5 minimum.
            var thickness = Math.Max(0.5, style.Size * 0.06);
            context.DrawRectangle(Brush(style.Colour), null,
                new Rect(x, origin.Y + style.Size * 0.18 - thickness / 2,
                    formatted.Width, thickness));
        }
        // This Pop must pair with the PushTransform above, so it runs only when a rotation was
        // pushed.
        if (rotated) context.Pop();
    }

    /// <summary>
    /// The width ignores anchor and rotation; empty text returns 0 without building FormattedText.
    /// </summary>
    public double MeasureText(string text, TextStyle style)
        => string.IsNullOrEmpty(text) ? 0 : Format(text, style).Width;

    private FormattedText Format(string text, TextStyle style)
    {
        // A missing family falls back to Segoe UI; because the two branches use different bold
        // weights, measured widths of bold text can differ between them.
        var typeface = string.IsNullOrWhiteSpace(style.FontFamily) && !style.Italic
            ? (style.Bold ? bold : regular)
            : new Typeface(
                new FontFamily(string.IsNullOrWhiteSpace(style.FontFamily) ? "Segoe UI" : style.FontFamily),
                style.Italic ? FontStyles.Italic : FontStyles.Normal,
                style.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal);
        return new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            typeface, style.Size, Brush(style.Colour), pixelsPerDip);
    }

    private static Point Point(ScreenPoint point) => new(point.X, point.Y);
    private static SolidColorBrush Brush(RgbaColor colour)
    {
        var brush = new SolidColorBrush(Color.FromArgb(colour.A, colour.R, colour.G, colour.B));
        // Freezing makes the brush immutable, so WPF need not track changes to it.
        brush.Freeze();
        return brush;
    }
    private static Pen Pen(StrokeStyle stroke)
    {
        // Width is clamped to at least 0.01; only Round caps are kept, every other cap becomes
        // Flat, and joins are always round.
        Pen result = new(Brush(stroke.Colour), Math.Max(stroke.Width, 0.01))
        {
            StartLineCap = stroke.Cap == StrokeCap.Round ? PenLineCap.Round : PenLineCap.Flat,
            EndLineCap = stroke.Cap == StrokeCap.Round ? PenLineCap.Round : PenLineCap.Flat,
            LineJoin = PenLineJoin.Round
        };
        DashStyle? dash = null;
        // A custom pattern of two or more values overrides Style. Example: [6, 3] at width 2
        // becomes [3, 1.5] thicknesses.
        if (stroke.DashPattern is { Count: >= 2 } pattern)
        {
            // WPF dash arrays are measured in stroke thicknesses.
            dash = new(pattern.Select(v => Math.Max(v, 0.01) / Math.Max(stroke.Width, 0.01)), 0);
        }
        else
        {
            // Preset patterns are in thicknesses, so they grow with the width: Dashed at width 2
            // draws 8-unit dashes and 6-unit gaps. Any other style stays solid.
            dash = stroke.Style switch
            {
                LineStyle.Dashed => new DashStyle(new[] { 4.0, 3.0 }, 0),
                LineStyle.Dotted => new DashStyle(new[] { 1.0, 2.0 }, 0),
                LineStyle.DashDot => new DashStyle(new[] { 6.0, 2.0, 1.0, 2.0 }, 0),
                LineStyle.LongDashed => new DashStyle(new[] { 8.0, 3.0 }, 0),
                _ => null
            };
        }
        // Flat dash caps stop WPF from lengthening each dash beyond its pattern length.
        if (dash is not null) { result.DashStyle = dash; result.DashCap = PenLineCap.Flat; }
        result.Freeze();
        return result;
    }
    private static StreamGeometry Path(ReadOnlySpan<ScreenPoint> points, bool close)
    {
        StreamGeometry geometry = new();
        using (var stream = geometry.Open())
        {
            // The figure is marked filled even for polylines; DrawPolyline passes no brush, so
            // nothing is filled there.
            stream.BeginFigure(Point(points[0]), isFilled: true, isClosed: close);
            for (var index = 1; index < points.Length; index++)
                stream.LineTo(Point(points[index]), isStroked: true, isSmoothJoin: false);
        }
        geometry.Freeze();
        return geometry;
    }
}
