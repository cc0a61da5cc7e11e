using SkiaSharp;

namespace DalveDex.Rendering.Skia;

/// <summary>The path building the stroke and fill calls share.</summary>
public sealed partial class SkiaDrawingSurface
{
    /// <summary>A path through the points in order, closed back to the first when <paramref name="close"/> is set.</summary>
    private static SKPath BuildPath(ReadOnlySpan<ScreenPoint> points, bool close)
    {
        var path = new SKPath();
        path.MoveTo((float)points[0].X, (float)points[0].Y);
        for (int i = 1; i < points.Length; i++)
        {
            path.LineTo((float)points[i].X, (float)points[i].Y);
        }

        if (close)
        {
            path.Close();
        }

        return path;
    }
}
