using DalveDex.Core.Styling;
using DalveDex.CAD;

namespace DalveDex.Rendering;

/// <summary>
/// The seam between app-owned CAD meaning and renderer mechanics. It speaks styles
/// and screen pixels, never CAD or survey: entities, layers and transforms are the caller's
/// business. Implemented by a headless exporter as readily as by <c>SkiaCadCanvas</c>.
/// </summary>
public interface IDrawingSurface
{
    /// <summary>The surface size, in device pixels.</summary>
    ScreenSize Size { get; }

    /// <summary>Fills the whole surface with one colour.</summary>
    void Clear(RgbaColor colour);

    /// <summary>Draws a straight line between two device-pixel points.</summary>
    void DrawLine(ScreenPoint startPoint, ScreenPoint endPoint, StrokeStyle stroke);

    /// <summary>Strokes a polyline, or its closed outline when <paramref name="closed"/> is set.</summary>
    void DrawPolyline(ReadOnlySpan<ScreenPoint> points, StrokeStyle stroke, bool closed = false);

    /// <summary>Fills a polygon.</summary>
    void FillPolygon(ReadOnlySpan<ScreenPoint> points, RgbaColor fill);

    /// <summary>Draws a circle — how a control point is presented.</summary>
    void DrawCircle(ScreenPoint centre, double radius, StrokeStyle? stroke = null, RgbaColor? fill = null);

    /// <summary>Draws a rectangle from its top-left corner.</summary>
    void DrawRectangle(ScreenPoint topLeft, ScreenSize size, StrokeStyle? stroke = null, RgbaColor? fill = null);

    /// <summary>Draws text, anchored horizontally as <paramref name="style"/> says; <paramref name="origin"/> is the baseline start, pre-rotation.</summary>
    void DrawText(ScreenPoint origin, string text, TextStyle style);

    /// <summary>The width text would occupy, for layout and fit-testing.</summary>
    double MeasureText(string text, TextStyle style);

    /// <summary>
    /// Groups a run of drawing under a named layer, for the PDF export to name its
    /// layers and toggle their visibility — the lowering of a CAD layer: PDF optional-content
    /// groups reader controls far better than one unnamed flat page. Disposing the scope ends
    /// the layer. Backends that cannot express layers (the screen canvas, the exporters'
    /// default) no-op: the drawing is unchanged, only its structure is named.
    /// </summary>
    IDisposable BeginLayer(string name) => NullLayerScope.Instance;

    /// <summary>
    /// Strokes a circular arc from <paramref name="startRadians"/> through <paramref name="sweepRadians"/>,
    /// as a polyline of short chords (at most π/64 each, 2 to 256 of them).
    /// </summary>
    void DrawArc(ScreenPoint centre, double radius, double startRadians, double sweepRadians, StrokeStyle stroke)
    {
        // A zero or negative radius or an empty sweep draws nothing, and this also keeps segments
        // from starting at zero.
        if (radius <= 0d || sweepRadians == 0d)
            return;

        // Example: a half turn (π) needs 64 chords; a tiny sweep still gets 2 and a very long one
        // stops at 256, so chords may then exceed π/64.
        int segments = Math.Clamp((int)Math.Ceiling(Math.Abs(sweepRadians) / (Math.PI / 64d)), 2, 256);
        // One more point than chords so the last point lands exactly on the sweep end; the
        // polyline is left open.
        var points = new ScreenPoint[segments + 1];
        for (int i = 0; i <= segments; i++)
        {
            double angle = startRadians + sweepRadians * i / segments;
            points[i] = new ScreenPoint(centre.X + radius * Math.Cos(angle), centre.Y + radius * Math.Sin(angle));
        }

        DrawPolyline(points, stroke);
    }

    /// <summary>Draws an encoded image into a rectangle; surfaces that cannot draw images ignore it.</summary>
    void DrawImage(ScreenPoint topLeft, ScreenSize size, ReadOnlyMemory<byte> image)
    {
    }
}

/// <summary>The no-op layer scope an unsupporting surface returns.</summary>
public sealed class NullLayerScope : IDisposable
{
    /// <summary>
    /// One shared instance is enough because Dispose has no state to end.
    /// </summary>
    public static NullLayerScope Instance { get; } = new();

    private NullLayerScope()
    {
    }

    public void Dispose()
    {
    }
}
