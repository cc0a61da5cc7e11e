using DalveDex.Core.Styling;

namespace DalveDex.Rendering;

/// <summary>A text style on the drawing surface.</summary>
/// <param name="Size">The em height, in device pixels.</param>
/// <param name="RotationRadians">Counter-clockwise rotation — how a survey line's label sits along its line.</param>
/// <param name="Halo">A plain background colour behind the text, for legibility over the bare drawing.</param>
/// <param name="FontFamily">
/// A font by family name — resolved against what is installed, with the platform default
/// as the fallback. <c>null</c> means the platform default.
/// </param>
public readonly record struct TextStyle(
    RgbaColor Colour,
    double Size = 11d,
    TextAnchor Anchor = TextAnchor.Left,
    bool Bold = false,
    double RotationRadians = 0d,
    RgbaColor? Halo = null,
    string? FontFamily = null,
    bool Italic = false,
    bool Underline = false);
