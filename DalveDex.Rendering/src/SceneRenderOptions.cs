using DalveDex.Geometry;

namespace DalveDex.Rendering;

/// <summary>
/// Per-frame knobs passed to the renderer — things that change between
/// frames without being part of the Scene (cursor position, in-progress
/// drawing, selection set, etc.). Every field has a sensible default so a
/// caller can still pass just new SceneRenderOptions() for the bare render.
///
/// <para><b>Why:</b> anything that's purely interactive (where the mouse is
/// right now, which feature is half drawn) lives here instead of in the
/// Scene.</para>
/// </summary>
public sealed record SceneRenderOptions
{
    public bool ShowGrid       { get; init; } = true;
    public bool ShowCrosshair  { get; init; } = true;
    public bool ShowScaleBar   { get; init; } = true;
    public bool ShowPointLabels { get; init; } = true;

    /// <summary>
    /// Screen-space pixels, unlike SnapTarget and PendingGeometry, which are map coordinates; null
    /// means the cursor is outside the view.
    /// </summary>
    public ScreenPoint? Cursor  { get; init; }

    public Coordinate? SnapTarget { get; init; }

    /// <summary>
    /// The default is an empty set, so a caller that never selects anything still gets a non-null
    /// collection to test against.
    /// </summary>
    public IReadOnlySet<Guid> Selection { get; init; } = new HashSet<Guid>();

    public Guid? Hovered { get; init; }

    /// <summary>
    /// An empty list means nothing is being drawn; the shared empty array keeps the default free of
    /// allocation.
    /// </summary>
    public IReadOnlyList<Coordinate> PendingGeometry { get; init; } = Array.Empty<Coordinate>();

    /// <summary>
    /// Map coordinate the rubber band stretches toward from the last pending vertex; null hides the
    /// band.
    /// </summary>
    public Coordinate? RubberBandTarget { get; init; }

    /// <summary>"ΔD   ΔV" string the renderer paints while a
    /// drawing tool is active. null → no text.</summary>
    public string? RubberBandLabel { get; init; }

    /// <summary>True when the pending geometry is a polygon, so the
    /// auto-close edge is shown for the shape about to be completed.</summary>
    public bool PendingGeometryIsClosed { get; init; } = false;

    /// <summary>Live drag-select marquee in screen pixels — `from` and
    /// `to` corners. null while no marquee is active.</summary>
    public (ScreenPoint From, ScreenPoint To)? SelectionRectangle { get; init; }

    /// <summary>Set true when the caller has already painted an opaque
    /// backdrop for this frame. The renderer then skips its own Background
    /// paint so the backdrop survives intact.</summary>
    public bool SkipBackgroundClear { get; init; } = false;
}
