using System.Collections.Generic;

namespace DalveDex.Layout;

/// <summary>
/// An arrow has its tip as a PagePoint but its back end as a bare coordinate pair, so the back end
/// carries no page-point type of its own.
/// </summary>
public sealed record SceneArrow(PagePoint Tip, (double X, double Y) Back, double Size,
    SceneInk Ink, string Layer);

/// <summary>
/// A symbol marking a point on the plan.
/// </summary>
public sealed record SceneSymbol(PagePoint At, string Symbol, double Size);

/// <summary>
/// A renderer-neutral key plan: a plan scale, a projection, the page area the plan
/// is fitted into, and the items drawn there.
/// </summary>
public sealed class KeyPlanScene
{
    /// <summary>
    /// Scale, projection and area must be set when the scene is created; the item lists start empty
    /// and are filled afterwards.
    /// </summary>
    public required PlanScale Scale { get; init; }
    public required PlanProjection Projection { get; init; }
    public required PageRect Area { get; init; }
    /// <summary>
    /// TextHeight is optional and stays zero unless set.
    /// </summary>
    public double TextHeight { get; init; }
    public List<SceneLine> Lines { get; } = [];
    public List<SceneArc> Arcs { get; } = [];
    public List<SceneSymbol> Symbols { get; } = [];
    public List<SceneText> Texts { get; } = [];
    public List<SceneArrow> Arrows { get; } = [];
    public List<KeyPlanAnnotation> Annotations { get; } = [];
}
