/*
 * Draws map content onto a caller-supplied SkiaSharp canvas through the backend-neutral surface
 * interface. Lines and polylines are first checked against the viewport: lines are clipped to it,
 * and polylines that stray too far are split into clipped segments. Every draw call reconfigures
 * one of a few shared paints immediately before use. Fonts and dash path effects are created
 * lazily, cached for the surface's lifetime, and released together in Dispose, while the canvas
 * itself stays with the caller.
 */
using DalveDex.CAD;
using DalveDex.Core.Styling;
using SkiaSharp;

namespace DalveDex.Rendering.Skia;

/// <summary>Drawing surface implementation over SkiaSharp.</summary>
public sealed partial class SkiaDrawingSurface : IDrawingSurface, IDisposable
{
    private readonly SKCanvas canvas;
    /// <summary>
    /// Shared stroke paint: ConfigureStroke overwrites its colour, width, cap and path effect on
    /// every stroked draw, so no setting carries over between calls.
    /// </summary>
    private readonly SKPaint strokePaint;
    private readonly SKPaint fillPaint;
    private readonly SKPaint textPaint;
    /// <summary>
    /// Halo paint strokes glyph outlines three pixels wide with round joins behind the main text
    /// fill.
    /// </summary>
    private readonly SKPaint haloPaint;
    /// <summary>
    /// Keyed case-insensitively by family plus weight and slant flags, so differently cased family
    /// names share one font.
    /// </summary>
    private readonly Dictionary<string, SKFont> namedFonts;
    /// <summary>
    /// Default regular and semi-bold fonts serve any style with no family and no italic; their size
    /// is reset on each text call.
    /// </summary>
    private readonly SKFont font;
    private readonly SKFont boldFont;
    private bool disposed;
    /// <summary>
    /// Keyed by line style and stroke width because the dash intervals scale with width.
    /// </summary>
    private readonly Dictionary<(LineStyle, float), SKPathEffect?> dashCache = new();
    /// <summary>
    /// Keyed by the pattern's round-trip invariant text, so equal patterns reuse one effect.
    /// </summary>
    private readonly Dictionary<string, SKPathEffect?> customDashCache = new();

    /// <summary>Initialises a surface and reusable paints for the supplied Skia canvas.</summary>
    /// <param name="canvas">The canvas.</param>
    /// <param name="size">The screen size.</param>
    public SkiaDrawingSurface(SKCanvas canvas, ScreenSize size)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        this.canvas = canvas;
        Size = size;
        strokePaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke };
        fillPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        textPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        haloPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3, StrokeJoin = SKStrokeJoin.Round };
        namedFonts = new Dictionary<string, SKFont>(StringComparer.OrdinalIgnoreCase);
        font = new SKFont(SKTypeface.FromFamilyName("Segoe UI"), 12, 1, 0);
        boldFont = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyleWeight.SemiBold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright), 12, 1, 0);
    }

    /// <inheritdoc/>
    public ScreenSize Size { get; }

    /// <inheritdoc/>
    public void Clear(RgbaColor colour) => canvas.Clear(ToSkia(colour));

    /// <inheritdoc/>
    public void DrawLine(ScreenPoint startPoint, ScreenPoint endPoint, StrokeStyle stroke)
    {
        // Non-finite endpoints or a segment wholly outside the padded view cause nothing to be
        // drawn.
        if (!ClipToView(ref startPoint, ref endPoint))
        {
            return;
        }
        ConfigureStroke(stroke);
        canvas.DrawLine((float)startPoint.X, (float)startPoint.Y, (float)endPoint.X, (float)endPoint.Y, strokePaint);
    }

    /// <summary>
    /// Liang–Barsky clipping against the view padded by a 64-pixel margin, so round caps and wide
    /// strokes near the edge are not cut. Example: on an 800-pixel-wide view, a=(-100,50) and
    /// b=(100,50) give dx=200; the left edge gives p=-200, q=-36, so t0=0.18, and a moves to
    /// (-64,50) while b stays put.
    /// </summary>
    private bool ClipToView(ref ScreenPoint a, ref ScreenPoint b)
    {
        if (!double.IsFinite(a.X) || !double.IsFinite(a.Y) || !double.IsFinite(b.X) || !double.IsFinite(b.Y))
            return false;
        const double margin = 64.0;
        double minX = -margin, minY = -margin, maxX = Size.Width + margin, maxY = Size.Height + margin;
        if (a.X >= minX && a.X <= maxX && a.Y >= minY && a.Y <= maxY && b.X >= minX && b.X <= maxX && b.Y >= minY && b.Y <= maxY)
            return true;
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double t0 = 0.0, t1 = 1.0;
        foreach ((double p, double q) in new[] { (-dx, a.X - minX), (dx, maxX - a.X), (-dy, a.Y - minY), (dy, maxY - a.Y) })
        {
            // A zero p means the segment runs parallel to this edge, so it is either wholly
            // outside (q<0) or unconstrained by it.
            if (p == 0)
            {
                if (q < 0)
                    return false;
                continue;
            }
            double r = q / p;
            // Negative p marks the segment entering through this edge, which raises t0; positive p
            // marks it leaving, which lowers t1.
            if (p < 0)
                t0 = Math.Max(t0, r);
            else
                t1 = Math.Min(t1, r);
            if (t0 > t1)
                return false;
        }
        // Both ends are derived from the unclipped start, so a is copied before it is overwritten.
        ScreenPoint origin = a;
        a = new ScreenPoint(origin.X + t0 * dx, origin.Y + t0 * dy);
        b = new ScreenPoint(origin.X + t1 * dx, origin.Y + t1 * dy);
        return true;
    }

    /// <summary>
    /// Uses a far wider 4096-pixel margin than line clipping and only decides whether a polyline
    /// can go to Skia as one path.
    /// </summary>
    private bool InsideView(ReadOnlySpan<ScreenPoint> points)
    {
        foreach (ScreenPoint p in points)
        {
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || p.X < -4096 || p.Y < -4096
                || p.X > Size.Width + 4096 || p.Y > Size.Height + 4096)
            {
                return false;
            }
        }
        return true;
    }

    public void DrawPolyline(ReadOnlySpan<ScreenPoint> points, StrokeStyle stroke, bool close = false)
    {
        if (points.Length < 2)
        {
            return;
        }
        // With any point out of range or non-finite, each segment goes through DrawLine so that it
        // is clipped on its own, including the closing segment when requested.
        if (!InsideView(points))
        {
            for (int i = 0; i + 1 < points.Length; i++)
                DrawLine(points[i], points[i + 1], stroke);
            if (close)
                DrawLine(points[^1], points[0], stroke);
            return;
        }
        ConfigureStroke(stroke);
        using SKPath path = BuildPath(points, close);
        canvas.DrawPath(path, strokePaint);
    }

    public void FillPolygon(ReadOnlySpan<ScreenPoint> points, RgbaColor fill)
    {
        // Fewer than three points cannot enclose an area, and a zero alpha would paint nothing.
        if (points.Length < 3 || fill.A == 0)
        {
            return;
        }
        fillPaint.Color = ToSkia(fill);
        using SKPath path = BuildPath(points, close: true);
        canvas.DrawPath(path, fillPaint);
    }

    /// <inheritdoc/>
    public void DrawImage(ScreenPoint topLeft, ScreenSize size, ReadOnlyMemory<byte> image)
    {
        if (image.IsEmpty || size.Width <= 0 || size.Height <= 0)
        {
            return;
        }
        using SKBitmap? bitmap = SKBitmap.Decode(image.ToArray());
        if (bitmap is null || bitmap.Width == 0 || bitmap.Height == 0)
        {
            return;
        }
        // The smaller axis ratio preserves the aspect ratio, and the leftover space is split
        // evenly so the image is centred in the rectangle.
        double scale = Math.Min(size.Width / bitmap.Width, size.Height / bitmap.Height);
        double w = bitmap.Width * scale, h = bitmap.Height * scale;
        SKRect dest = SKRect.Create((float)(topLeft.X + (size.Width - w) / 2), (float)(topLeft.Y + (size.Height - h) / 2), (float)w, (float)h);
        using SKPaint paint = new() { IsAntialias = true };
        using SKImage img = SKImage.FromBitmap(bitmap);
        canvas.DrawImage(img, dest, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
    }

    /// <inheritdoc/>
    public void DrawCircle(ScreenPoint centre, double radius, StrokeStyle? stroke, RgbaColor? fill)
    {
        float cx = (float)centre.X, cy = (float)centre.Y, r = (float)radius;
        // Fill is painted first so that the stroke sits on top of it; a fully transparent fill is
        // skipped.
        if (fill is { A: > 0 } f)
        {
            fillPaint.Color = ToSkia(f);
            canvas.DrawCircle(cx, cy, r, fillPaint);
        }
        if (stroke is { } s)
        {
            ConfigureStroke(s);
            canvas.DrawCircle(cx, cy, r, strokePaint);
        }
    }

    /// <inheritdoc/>
    public void DrawRectangle(ScreenPoint topLeft, ScreenSize size, StrokeStyle? stroke, RgbaColor? fill)
    {
        var rect = SKRect.Create((float)topLeft.X, (float)topLeft.Y, (float)size.Width, (float)size.Height);
        if (fill is { A: > 0 } f)
        {
            fillPaint.Color = ToSkia(f);
            canvas.DrawRect(rect, fillPaint);
        }
        if (stroke is { } s)
        {
            ConfigureStroke(s);
            canvas.DrawRect(rect, strokePaint);
        }
    }

    /// <inheritdoc/>
    public void DrawText(ScreenPoint origin, string text, TextStyle style)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        // The returned font may be shared and cached, so its size is set here on every call rather
        // than relied on from before.
        SKFont currentFont = FontFor(style);
        currentFont.Size = (float)style.Size;
        float x = (float)origin.X, y = (float)origin.Y;
        SKTextAlign align = style.Anchor switch
        {
            TextAnchor.Centre => SKTextAlign.Center,
            TextAnchor.Right => SKTextAlign.Right,
            _ => SKTextAlign.Left
        };
        // The rotation is negated and pivots on the origin; Save and Restore keep it from leaking
        // into later draws.
        bool rotated = style.RotationRadians != 0;
        if (rotated)
        {
            canvas.Save();
            canvas.RotateRadians(-(float)style.RotationRadians, x, y);
        }
        // Each line drops 1.25 times the font size below the previous one. Example: size 20 gives
        // lines at y, y+25 and y+50, all rotated together.
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        float lineHeight = (float)style.Size * 1.25f;
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            float lineY = y + i * lineHeight;
            // The halo is drawn before the fill so the fill lands on top of it.
            if (style.Halo is { A: > 0 } h)
            {
                haloPaint.Color = ToSkia(h);
                canvas.DrawText(line, x, lineY, align, currentFont, haloPaint);
            }
            textPaint.Color = ToSkia(style.Colour);
            canvas.DrawText(line, x, lineY, align, currentFont, textPaint);
            if (style.Underline)
            {
                // The underline's start follows the alignment, and its thickness is 6% of the size
                // with a 0.5 floor. Example: size 20 gives 1.2 pixels centred 3.6 pixels below the
                // baseline.
                float w = currentFont.MeasureText(line);
                float x0 = align switch { SKTextAlign.Center => x - w / 2f, SKTextAlign.Right => x - w, _ => x };
                float thick = Math.Max(0.5f, (float)style.Size * 0.06f);
                canvas.DrawRect(x0, lineY + (float)style.Size * 0.18f - thick / 2f, w, thick, textPaint);
            }
        }
        if (rotated)
        {
            canvas.Restore();
        }
    }

    /// <inheritdoc/>
    public double MeasureText(string text, TextStyle style)
    {
        // Returns the widest line's width, using the same font choice and size as DrawText so
        // measurements match what is drawn.
        if (string.IsNullOrEmpty(text))
            return 0;
        SKFont current = FontFor(style);
        current.Size = (float)style.Size;
        if (!text.Contains('\n'))
            return current.MeasureText(text);
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        double widest = 0;
        foreach (string line in lines)
        {
            double w = current.MeasureText(line);
            if (w > widest)
                widest = w;
        }
        return widest;
    }

    private SKFont FontFor(TextStyle style)
    {
        // Only the two prebuilt fonts are semi-bold; named or italic styles use full bold weight
        // instead.
        if (string.IsNullOrWhiteSpace(style.FontFamily) && !style.Italic)
        {
            return style.Bold ? boldFont : font;
        }
        string family = string.IsNullOrWhiteSpace(style.FontFamily) ? "Segoe UI" : style.FontFamily!;
        // Example key: family "Serif" with bold and italic becomes "Serif|b|i", so each
        // combination is created once.
        string key = family + (style.Bold ? "|b" : "|r") + (style.Italic ? "|i" : string.Empty);
        if (!namedFonts.TryGetValue(key, out SKFont? named))
        {
            // If the typeface lookup returns null, the default typeface is used instead; the size
            // of 12 is overwritten by callers.
            named = new SKFont(SKTypeface.FromFamilyName(
                    family,
                    style.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                    SKFontStyleWidth.Normal,
                    style.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright)
                ?? SKTypeface.Default, 12, 1, 0);
            namedFonts[key] = named;
        }
        return named;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // The flag makes repeated Dispose calls harmless.
        if (disposed)
        {
            return;
        }
        // The canvas is not disposed here because it was supplied by the caller.
        foreach (SKFont named in namedFonts.Values)
        {
            named.Dispose();
        }
        strokePaint.Dispose();
        fillPaint.Dispose();
        textPaint.Dispose();
        haloPaint.Dispose();
        font.Dispose();
        boldFont.Dispose();
        // Null entries stand for solid lines or unusable patterns, hence the null-conditional
        // dispose.
        foreach (var effect in dashCache.Values)
        {
            effect?.Dispose();
        }
        dashCache.Clear();
        foreach (var effect in customDashCache.Values)
        {
            effect?.Dispose();
        }
        customDashCache.Clear();
        disposed = true;
    }

    private void ConfigureStroke(StrokeStyle stroke)
    {
        strokePaint.Color = ToSkia(stroke.Colour);
        strokePaint.StrokeWidth = (float)stroke.Width;
        strokePaint.StrokeCap = stroke.Cap == StrokeCap.Round ? SKStrokeCap.Round : SKStrokeCap.Butt;
        // A supplied dash pattern wins over the named line style.
        strokePaint.PathEffect = stroke.DashPattern is { Count: >= 2 } pattern
            ? CustomDash(pattern)
            : DashEffect(stroke.Style, (float)stroke.Width);
    }

    /// <summary>
    /// Values below 0.01 are raised to 0.01, while an odd-length pattern caches null, which leaves
    /// the stroke solid.
    /// </summary>
    private SKPathEffect? CustomDash(IReadOnlyList<double> pattern)
    {
        // SKPathEffect.CreateDash throws on an odd count ("number of intervals
        // must be even") and on anything that is not strictly positive, so both
        // are normalised here.
        string key = string.Join(",", pattern.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
        if (!customDashCache.TryGetValue(key, out SKPathEffect? effect))
        {
            float[] intervals = pattern.Select(v => (float)Math.Max(v, 0.01)).ToArray();
            effect = intervals.Length % 2 == 0 ? SKPathEffect.CreateDash(intervals, 0) : null;
            customDashCache[key] = effect;
        }
        return effect;
    }

    private SKPathEffect? DashEffect(LineStyle style, float width)
    {
        // Solid lines need no effect and are never cached.
        if (style == LineStyle.Solid)
        {
            return null;
        }
        var key = (style, width);
        if (dashCache.TryGetValue(key, out SKPathEffect? cached))
        {
            return cached;
        }
        // Widths below 1 are treated as 1 so dashes stay visible. Example: Dashed at width 2 gives
        // 12 on, 8 off; at width 0.5 it gives 6 on, 4 off.
        float w = Math.Max(width, 1f);
        float[] intervals = style switch
        {
            LineStyle.Dashed => [w * 6, w * 4],
            LineStyle.Dotted => [w * 1, w * 3],
            LineStyle.DashDot => [w * 8, w * 3, w * 1, w * 3],
            LineStyle.LongDashed => [w * 12, w * 4],
            _ => []
        };
        // Styles with no interval table map to null, which draws solid, and that null is cached
        // too.
        SKPathEffect? effect = intervals.Length == 0 ? null : SKPathEffect.CreateDash(intervals, 0);
        dashCache[key] = effect;
        return effect;
    }

    private static SKColor ToSkia(RgbaColor colour) => new(colour.R, colour.G, colour.B, colour.A);
}
