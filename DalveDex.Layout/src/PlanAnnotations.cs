using DalveDex.Geometry;

namespace DalveDex.Layout;

/// <summary>
/// The decoded coordinate tie and its neighbours: every plan offset leg and the uncrossed suffix of
/// the tie's ray that the legs left bare (<c>tiemark</c>/<c>offtie</c>), the <c>coordgeom</c>
/// crossing mark, and the easting / northing coordinate-value labels (<c>coordeasting</c>,
/// <c>coordnorthing</c>). The orchestration decodes these from the symbols' notes; the sheet
/// projects the results.
/// </summary>
/// <param name="Legs">Offset legs paired with the font each should use.</param>
/// <param name="Tie">The decoded ray and the easting label's laid-out geometry, or <c>null</c> without a surveyed point.</param>
/// <param name="Cross">The crossing mark, in page points.</param>
/// <param name="Labels">Easting and northing labels, of which any number may be missing.</param>
public sealed record PlanAnnotations(
    IReadOnlyList<(PlacedAnnotation Placed, PlanFontRole Role)> Legs,
    CoordinateTieGeometry? Tie,
    PageRect Cross,
    IReadOnlyList<PlacedAnnotation> Labels);

/// <summary>
/// The decoded form of the coordinate tie: the ray the legs are offset along and where the easting
/// coordinate lands on it.
/// </summary>
/// <param name="Origin">The tie's landing point on the plan, page-downward points.</param>
/// <param name="Rays">The deduplicated two-point strokes of the tie, page-downward points.</param>
/// <param name="TextAnchor">Where the easting label is drawn, along the ray beyond the point.</param>
/// <param name="TextRotation">Its rotation, radians clockwise.</param>
/// <param name="AlongVertical">The ray runs north–south, not east–west.</param>
public sealed record CoordinateTieGeometry(
    PagePoint Origin,
    IReadOnlyList<(PagePoint From, PagePoint To)> Rays,
    PagePoint TextAnchor,
    double TextRotation,
    bool AlongVertical)
{
    /// <summary>
    /// The easting label's point on the ray: where its \ef+\pq-laid geometry lands it along
    /// <see cref="TextRotation"/>, which the plain <see cref="TextAnchor"/> is not when the lift
    /// applies.
    /// </summary>
    public PagePoint? EastingAnchor { get; init; }

    /// <summary>
    /// The easting label's laid-out ink box, page points — along the ray until an offset leg's lifted
    /// string claims the space beside its own. Empty when its originals are unreadable.
    /// </summary>
    public PageRect EastingBox { get; init; } = PageRect.Empty;

    /// <summary>
    /// The easting label reads level on the page (the ray runs east–west), so the label's width — along
    /// its box's long side — is the one that fits the route. Otherwise the route runs north–south and
    /// the width is the box's short side.
    /// </summary>
    public bool EastingLevel { get; init; }
}
