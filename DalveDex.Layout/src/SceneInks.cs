using DalveDex.Layout.Annotation;
using DalveDex.Rendering;

namespace DalveDex.Layout;

/// <summary>
/// A straight ink run on the page. The owner is an opaque token.
/// </summary>
public sealed record SceneLine(PagePoint A, PagePoint B, SceneInk Ink,
    double Weight, bool Dashed, string Layer, string Owner);

/// <summary>
/// A circular arc on the page, given by its centre, radius, start angle and
/// sweep in radians.
/// </summary>
public sealed record SceneArc(PagePoint Centre, double Radius, double StartAngle,
    double Sweep, string Owner)
{
    /// <summary>The point at the given fraction of the sweep.</summary>
    public PagePoint PointAt(double along)
    {
        // along runs from 0 at the start angle to 1 at the end of the sweep; a negative sweep runs
        // the other way.
        var angle = StartAngle + Sweep * along;
        return new PagePoint(Centre.X + Radius * Math.Cos(angle), Centre.Y + Radius * Math.Sin(angle));
    }

    /// <summary>The arc sampled at equal steps, first and last point included.</summary>
    public IReadOnlyList<PagePoint> Sample(int segments = 32)
        => [.. Enumerable.Range(0, segments + 1).Select(i => PointAt((double)i / segments))];
}

/// <summary>
/// Laid-out text: the point is the text block's anchor in the renderer's
/// convention, and the box is the block's ink on the page.
/// </summary>
public sealed record SceneText(string Text, PagePoint At, double Height, double Rotation,
    TextAnchor Anchor, PlanFontRole Role, SceneInk Ink, string Layer, string Owner,
    OrientedBox Box);
