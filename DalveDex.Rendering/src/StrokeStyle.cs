using DalveDex.Core.Styling;
using DalveDex.CAD;

namespace DalveDex.Rendering;

/// <summary>A line style on the drawing surface.</summary>
/// <param name="DashPattern">Dash on, dash off lengths in device pixels.</param>
public readonly record struct StrokeStyle(
    RgbaColor Colour,
    double Width = 1d,
    LineStyle Style = LineStyle.Solid,
    StrokeCap Cap = StrokeCap.Butt,
    IReadOnlyList<double>? DashPattern = null);
