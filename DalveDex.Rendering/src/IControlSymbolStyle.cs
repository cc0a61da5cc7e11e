using DalveDex.Core.Styling;

namespace DalveDex.Rendering;

/// <summary>A geometric drawing of a control point.</summary>
public interface IControlSymbolStyle
{
    /// <summary>The registry name.</summary>
    string Name { get; }

    /// <summary>Draws the symbol.</summary>
    void Draw(IDrawingSurface surface, ScreenPoint centre, double size, RgbaColor ink, RgbaColor fill, double strokeWidth);
}
