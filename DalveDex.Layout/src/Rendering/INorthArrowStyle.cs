using DalveDex.Core.Styling;
using DalveDex.Geometry;
using DalveDex.Rendering;

namespace DalveDex.Layout.Rendering;

/// <summary>Paints a survey-plan north-arrow style.</summary>
public interface INorthArrowStyle
{
    string Name { get; }
    /// <summary>
    /// The rule width is given in millimetres, not in page units, so it stays apart from the
    /// transform.
    /// </summary>
    void Draw(IDrawingSurface surface, PageTransform transform, PageRect bounds, RgbaColor ink, double ruleWidthMillimetres);
}
