using DalveDex.CAD;
using DalveDex.Core.Styling;

namespace DalveDex.Rendering;

/// <summary>A backend-agnostic drawing surface with a fixed pixel size.</summary>
public interface IDrawingSurface
{
    /// <summary>Gets the drawable area size in pixels.</summary>
    ScreenSize Size { get; }

    /// <summary>Clears the surface using a background colour.</summary>
    /// <param name="colour">The background colour.</param>
    void Clear(RgbaColor colour);

    /// <summary>Draws a single straight line.</summary>
    /// <param name="startPoint">The start screen point.</param>
    /// <param name="endPoint">The end screen point.</param>
    /// <param name="stroke">The stroke style.</param>
    void DrawLine(ScreenPoint startPoint, ScreenPoint endPoint, StrokeStyle stroke);

    /// <summary>Draws a polyline, optionally closing the path back to its first vertex.</summary>
    /// <param name="points">The screen points.</param>
    /// <param name="stroke">The stroke style.</param>
    /// <param name="close">Whether to close the path back to the first vertex.</param>
    void DrawPolyline(ReadOnlySpan<ScreenPoint> points, StrokeStyle stroke, bool close = false);

    /// <summary>Fills an implicitly closed polygon.</summary>
    /// <param name="points">The outer-ring screen points.</param>
    /// <param name="fill">The fill colour.</param>
    void FillPolygon(ReadOnlySpan<ScreenPoint> points, RgbaColor fill);

    /// <summary>Draws encoded image bytes, fitted inside the given rectangle.</summary>
    /// <param name="topLeft">The rectangle's top-left screen point.</param>
    /// <param name="size">The drawn size in pixels.</param>
    /// <param name="image">The PNG/JPEG bytes.</param>
    void DrawImage(ScreenPoint topLeft, ScreenSize size, ReadOnlyMemory<byte> image);

    /// <summary>Optional fast path: draws a circle.</summary>
    /// <param name="centre">The centre.</param>
    /// <param name="radius">The radius in pixels.</param>
    /// <param name="stroke">The optional stroke style.</param>
    /// <param name="fill">The optional fill colour.</param>
    void DrawCircle(ScreenPoint centre, double radius, StrokeStyle? stroke, RgbaColor? fill);

    /// <summary>Optional fast path: draws an axis-aligned rectangle.</summary>
    /// <param name="topLeft">The top-left corner.</param>
    /// <param name="size">The width and height.</param>
    /// <param name="stroke">The optional stroke style.</param>
    /// <param name="fill">The optional fill colour.</param>
    void DrawRectangle(ScreenPoint topLeft, ScreenSize size, StrokeStyle? stroke, RgbaColor? fill);

    /// <summary>Draws text anchored relative to an origin, with an optional halo and rotation.</summary>
    /// <param name="origin">The anchor point.</param>
    /// <param name="text">The text.</param>
    /// <param name="style">The text style.</param>
    void DrawText(ScreenPoint origin, string text, TextStyle style);

    /// <summary>Measures the pixel width of text under the given text style.</summary>
    /// <param name="text">The text.</param>
    /// <param name="style">The text style.</param>
    double MeasureText(string text, TextStyle style);
}
