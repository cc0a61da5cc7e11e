using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveDex.CRS;
using DalveDex.Geometry;
using DalveDex.Layout;
using DalveDex.Layout.Rendering;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// The survey **Plan** sheet — a layout-first document. The data
/// pane is reduced to the things someone editing a parcel plan actually edits:
/// which parcel, which template (profile), which sample output. Everything
/// else about making the sheet (paper, scale, rotation, edges, image, rules)
/// lives below the centre, in one Plan Settings &gt; Page Layout page with
/// Customise / Optimise / Apply / Undo / Redo, mirroring utility
/// network mapping's unified architecture.
///
/// This view model still supports the template decoration switches that span
/// the selected parcel and page layout: owner/area/dimension/call-out
/// switches and the sample output Choice.
/// If the profile itself has no frame the designer offers
/// <em>decorated</em> candidates — the same profile wearing the DalveDex survey
/// frame and furniture — so the "full" look is one pick away without editing JSON.
/// </summary>
public sealed partial class SurveyPlanViewModel : ObservableObject
{
    /// <summary>
    /// On-screen map rectangles the outliner can highlight, per layer. Derived from
    /// the shown sheet's <see cref="PlanLayout"/>.
    /// </summary>
    public IReadOnlyList<PageRect> HighlightRegions => Layout is { } l ? EditMode switch
    {
        PlanEditMode.MoveParcel => new[] { l.GeometryExtent },
        PlanEditMode.MoveTitleBlock => new[]
        {
            l.TitleBlock.IsUsable ? l.TitleBlock : l.HeaderTop, l.HeaderBottom,
            LinkScaleBar ? l.ScaleBar : PageRect.Empty,
        }.Where(r => r.IsUsable).ToArray(),
        PlanEditMode.MoveScaleBar => new[] { l.ScaleBar }.Where(r => r.IsUsable).ToArray(),
        PlanEditMode.MoveLegTable => LegTable is { } lt
            ? new[] { lt.Table, ReferenceFollowsTable ? lt.Reference : PageRect.Empty }.Where(r => r.IsUsable).ToArray()
            : Array.Empty<PageRect>(),
        PlanEditMode.MoveReference when LegTable is { HasReference: true } lt => [lt.Reference],
        _ => Array.Empty<PageRect>(),
    } : Array.Empty<PageRect>();

    // -------- On-sheet layout editing ---------------------------------

    /// <summary>
    /// The complete user-movable layout of the shown sheet — produced by the layout pass,
    /// restored by a drag or an arrange command. <c>BarStyle</c>/<c>BarSegments</c> are
    /// null when the template default applies. <c>TableText</c> is null until first
    /// edited (the renderer's fitted text height stands).
    /// </summary>
    public PlanLayoutState CaptureLayout() => new(
        OffsetX, OffsetY, TitleBlockX, TitleBlockY, ScaleBarX, ScaleBarY,
        ControlMapX, ControlMapY,
        LinkScaleBar,
        ScaleBarStyleName.Length > 0 ? ScaleBarStyleName : null,
        ScaleBarSegmentCount,
        LegTableX, LegTableY, ReferenceX, ReferenceY, ReferenceFollowsTable, LegDisplay, ShowCoordinateCallouts,
        ShowReferenceCoordinate, ReferenceCoordinatePoint.Length > 0 ? ReferenceCoordinatePoint : null,
        LegTableTextHeight);

    /// <summary>Lay the plan out from a captured layout state (inverse of <see cref="CaptureLayout"/>).</summary>
    public void RestoreLayout(PlanLayoutState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Suppress per-property rebuilds while the whole state is written back, so the sheet is
        // laid out once from a consistent state instead of once per setter with half-applied
        // values.
        suspendRebuild = true;
        OffsetX = state.OffsetX;
        OffsetY = state.OffsetY;
        ControlMapX = state.MapX;
        ControlMapY = state.MapY;
        TitleBlockX = state.TitleX;
        TitleBlockY = state.TitleY;
        ScaleBarX = state.BarX;
        ScaleBarY = state.BarY;
        LinkScaleBar = state.Link;
        ScaleBarStyleName = state.BarStyle ?? string.Empty;
        ScaleBarSegmentCount = state.BarSegments;
        LegTableX = state.TableX;
        LegTableY = state.TableY;
        ReferenceX = state.RefX;
        ReferenceY = state.RefY;
        ReferenceFollowsTable = state.RefLink;
        LegDisplay = state.LegDisplay;
        ShowCoordinateCallouts = state.Callouts;
        ShowReferenceCoordinate = state.ShowRef;
        ReferenceCoordinatePoint = state.RefPoint ?? string.Empty;
        LegTableTextHeight = state.TableText;
        // This flag must be cleared before the explicit rebuilds below run.
        suspendRebuild = false;
        // The layout is rebuilt before the title block because the title-block rebuild and the
        // position texts read the freshly laid-out sheet.
        RebuildLayout();
        RebuildTitleBlock();
        NotifyLayoutEdited();
    }

    /// <summary>
    /// Apply a layout edit as one undoable step. The edit is
    /// a pure function of the current state so the command can replay it on redo; the
    /// result is sanitised (clamped, finite) and a no-op collapses to nothing.
    /// </summary>
    public void EditLayout(string description, Func<PlanLayoutState, PlanLayoutState> edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        PlanLayoutState before = CaptureLayout();
        // The edit receives the captured state and must return a new one; sanitising after the
        // edit means a lambda that produces NaN or a bad segment count still yields a storable
        // state.
        PlanLayoutState after = Sanitise(edit(before));
        // Record equality makes an edit that changes nothing, or is clamped back to the current
        // values, add no undo step.
        if (after == before)
            return;
        // The command holds both snapshots, so undo and redo can restore either one without
        // replaying the lambda against a state that has since changed.
        EditHistory.Execute(new LayoutEditCommand(this, description, before, after));
    }

    /// <summary>
    /// Commit a finished drag as one step: <paramref name="start"/> is the captured
    /// layout at drag start (preview moves bypass <see cref="EditLayout"/> so they do
    /// not enter the undo history; the layout is captured before the drag).
    /// </summary>
    public void CommitLayoutDrag(PlanLayoutState start, string description)
    {
        ArgumentNullException.ThrowIfNull(start);
        // Preview moves have already applied the final position through RestoreLayout, so the
        // current state is the drag result and only the start snapshot is needed.
        PlanLayoutState after = CaptureLayout();
        // A click without movement leaves the state unchanged and commits nothing.
        if (after == start)
            return;
        EditHistory.Execute(new LayoutEditCommand(this, description, start, after));
    }

    /// <summary>
    /// Move the title block (with the scale bar it carries when linked) to an absolute
    /// position, in millimetres down from the page top. Public
    /// so it is testable independently of the drag.
    /// </summary>
    public void MoveTitleBlockTo(double x, double y)
    {
        // Non-finite input is ignored here rather than zeroed by Sanitise, so a bad pointer
        // position never snaps the block to its reset position.
        if (!double.IsFinite(x) || !double.IsFinite(y)) return;
        EditLayout("Move title block", s => s with { TitleX = Math.Round(x, 2), TitleY = Math.Round(y, 2) });
    }

    /// <summary>
    /// Live drag preview: lay the sheet out at this position WITHOUT touching the
    /// undo history. The drag start is snapshotted once by
    /// the window so release commits one undo step.
    /// </summary>
    public void PreviewTitleBlockAt(double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y)) return;
        // The preview goes through RestoreLayout directly, not EditLayout, so each mouse move
        // relays out the sheet without adding an undo entry. Values are rounded to 0.01 mm, the
        // same as the committed move.
        RestoreLayout(CaptureLayout() with { TitleX = Math.Round(x, 2), TitleY = Math.Round(y, 2) });
    }

    /// <summary>Scale-bar drag preview without undo entries.</summary>
    public void PreviewScaleBarAt(double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y)) return;
        RestoreLayout(CaptureLayout() with { BarX = Math.Round(x, 2), BarY = Math.Round(y, 2) });
    }

    /// <summary>Commit a title-block drag: one undo step from the drag start.</summary>
    public void CommitTitleBlockDrag(double startX, double startY) =>
        CommitLayoutDrag(CaptureLayout() with { TitleX = startX, TitleY = startY }, "Move title block");

    /// <summary>
    /// Nudge the title block by a millimetre offset (arrow keys). One undo step.
    /// </summary>
    public void NudgeTitleBlock(double dx, double dy) =>
        MoveTitleBlockTo(TitleBlockX + dx, TitleBlockY + dy);

    /// <summary>Nudge the scale bar independently by a millimetre offset.</summary>
    public void NudgeScaleBar(double dx, double dy) =>
        EditLayout("Move scale bar", s => s with { BarX = Math.Round(s.BarX + dx, 2), BarY = Math.Round(s.BarY + dy, 2) });

    /// <summary>
    /// Adjust the scale-bar-to-title-block spacing. The bar has its own
    /// vertical offset; adjusting spacing lifts/lowers it so gaps between the
    /// callout and bar are visible (not only linked).
    /// </summary>
    public void AdjustScaleBarSpacing(double millimetres) =>
        EditLayout("Adjust scale bar spacing", s => s with { BarY = Math.Round(s.BarY + millimetres, 2) });

    /// <summary>Reset the group and scale bar to the inner band start (always recoverable).</summary>
    public void ResetTitleBlock() =>
        EditLayout("Reset title block", s => s with { TitleX = 0, TitleY = 0, BarX = 0, BarY = 0 });

    /// <summary>
    /// Link or unlink the scale bar from the title block. Linking
    /// keeps the scale bar with the title block group; unlinking lets it stay put when
    /// the title block moves.
    /// </summary>
    public void SetScaleBarLinked(bool linked) =>
        EditLayout(linked ? "Link scale bar to title block" : "Unlink scale bar",
            s => s with { Link = linked });

    /// <summary>
    /// Align the title-block group horizontally: -1 left, 0 centre, 1 right, within
    /// the inner band width.
    /// </summary>
    public void AlignTitleBlockGroup(int horizontal)
    {
        PlanLayout? l = Layout;
        if (l is null)
            return;
        PageRect bounds = GroupBounds(l);
        if (!bounds.IsUsable)
            return;
        PageRect frame = l.FrameInner;
        // The target is the group's left edge. For example, with an inner frame X=10 and width 180
        // (Centre.X=100) and a group width of 60, centre gives 70 and right gives 130.
        double targetX = horizontal < 0 ? frame.X
            : horizontal > 0 ? frame.Right - bounds.Width
            : frame.Centre.X - bounds.Width / 2.0;
        // The offset is measured from the whole group's bounds but applied to TitleX, so the group
        // keeps its shape. A linked scale bar is included in the bounds.
        double dx = targetX - bounds.X;
        EditLayout(
            horizontal < 0 ? "Align title block left" : horizontal > 0 ? "Align title block right" : "Align title block centre",
            s => s with { TitleX = Math.Round(s.TitleX + dx, 2) });
    }

    /// <summary>Undo the last title block move, restoring the prior layout.</summary>
    public void UndoTitleBlock() => EditHistory.Undo();

    /// <summary>Redo the last undone title block move.</summary>
    public void RedoTitleBlock() => EditHistory.Redo();

    /// <summary>Sanitise an edit result: finite, clamped, collapsed where defaults apply.</summary>
    private static PlanLayoutState Sanitise(PlanLayoutState s) => s with
    {
        OffsetX = Finite(s.OffsetX),
        OffsetY = Finite(s.OffsetY),
        TitleX = Finite(s.TitleX),
        TitleY = Finite(s.TitleY),
        BarX = Finite(s.BarX),
        BarY = Finite(s.BarY),
        MapX = Finite(s.MapX),
        MapY = Finite(s.MapY),
        BarSegments = s.BarSegments <= 0 ? 0 : ScaleBars.ClampSegments(s.BarSegments),
        TableX = Finite(s.TableX),
        TableY = Finite(s.TableY),
        RefX = Finite(s.RefX),
        RefY = Finite(s.RefY),
        TableText = s.TableText is { } x && double.IsFinite(x) && x > 0 ? Math.Clamp(x, 1.0, 20.0) : (double?)null,
    };

    /// <summary>
    /// Any NaN or infinity becomes 0, which is also the reset position, so a corrupt edit lands the
    /// element at its band start rather than off the sheet.
    /// </summary>
    private static double Finite(double v) => double.IsFinite(v) ? v : 0;

    private PageRect GroupBounds(PlanLayout l)
    {
        // The header top stands in for the title block when the title block has no usable area.
        // HighlightRegions makes the same choice, so the highlight and the aligned bounds agree.
        PageRect section = l.TitleBlock.IsUsable ? l.TitleBlock : l.HeaderTop;
        PageRect[] parts = new[] { section, l.HeaderBottom, LinkScaleBar ? l.ScaleBar : PageRect.Empty }
            .Where(r => r.IsUsable).ToArray();
        // If no part is usable, the result is Empty, and AlignTitleBlockGroup then does nothing.
        if (parts.Length == 0)
            return PageRect.Empty;
        double minX = parts.Min(r => r.X), minY = parts.Min(r => r.Y);
        // This is the union bounding box. For example, parts at (10,200,50,20) and (15,225,40,5)
        // give (10,200,50,30).
        return new PageRect(minX, minY, parts.Max(r => r.Right) - minX, parts.Max(r => r.Bottom) - minY);
    }

    private void SetMode(PlanEditMode mode, bool on)
    {
        // Turning a mode off only clears it when it is the active one, so switching off a stale
        // toggle never cancels a different mode that is now active.
        if (on)
            EditMode = mode;
        else if (EditMode == mode)
            EditMode = PlanEditMode.None;
    }

    private void NotifyLayoutEdited()
    {
        // RestoreLayout sets the backing properties with rebuilds suspended, so every derived
        // property the sheet and the undo buttons bind to is raised again here.
        OnPropertyChanged(nameof(TitleBlockPositionText));
        OnPropertyChanged(nameof(CanUndoTitleBlock));
        OnPropertyChanged(nameof(CanRedoTitleBlock));
        OnPropertyChanged(nameof(CanUndoPosition));
        OnPropertyChanged(nameof(CanRedoPosition));
        OnPropertyChanged(nameof(LinkScaleBar));
        OnPropertyChanged(nameof(ScaleBarStyleName));
        OnPropertyChanged(nameof(ScaleBarSegmentCount));
        OnPropertyChanged(nameof(SelectedScaleBarStyle));
        OnPropertyChanged(nameof(SelectedScaleBarSegments));
        OnPropertyChanged(nameof(ScaleBarUsesSegments));
        OnPropertyChanged(nameof(EffectiveScaleBarStyle));
        OnPropertyChanged(nameof(EditModeText));
        OnPropertyChanged(nameof(HighlightRegions));
        OnPropertyChanged(nameof(ControlMapPositionText));
        NotifyLegTableEdited();
    }

    // -------- scale bar ------------------------------------------------------

    /// <summary>The standard scale-bar styles the scale bar designer offers.</summary>
    public static IReadOnlyList<ScaleBarStyleInfo> ScaleBarStyleChoices => ScaleBars.Styles;

    /// <summary>Segment counts the designer offers for stepped styles.</summary>
    public static IReadOnlyList<int> ScaleBarSegmentChoices { get; } = Enumerable.Range(0, 11).ToArray();
    /// <summary>The effective style in one place: the override, else the template default.</summary>
    public string EffectiveScaleBarStyle =>
        ScaleBarStyleName.Length > 0 ? ScaleBarStyleName : EffectiveTemplate.ScaleBarStyle;

    /// <summary>The selected scale-bar style (resolved info), settable as an undoable edit.</summary>
    public ScaleBarStyleInfo SelectedScaleBarStyle
    {
        // With no override set, this resolves the template's default style.
        get => ScaleBars.Info(EffectiveScaleBarStyle);
        set
        {
            // The comparison is against the resolved effective style, so picking the style the
            // template already uses adds no undo step and does not store a redundant override.
            if (value is not null && !string.Equals(value.Name, ScaleBars.Info(EffectiveScaleBarStyle).Name, StringComparison.Ordinal))
                EditLayout("Scale bar style: " + value.Title, s => s with { BarStyle = value.Name });
        }
    }

    /// <summary>The segment count for the selected style, clamped to 0–10.</summary>
    public int SelectedScaleBarSegments
    {
        get => ScaleBarSegmentCount;
        set
        {
            // A count of 0 or less is stored as 0 by Sanitise. Higher counts are passed through
            // ScaleBars.ClampSegments.
            if (value != ScaleBarSegmentCount)
                EditLayout("Scale bar segments", s => s with { BarSegments = value });
        }
    }

    /// <summary>Whether the selected style has segments at all (end cubes excepted).</summary>
    public bool ScaleBarUsesSegments => ScaleBarSegmentChoices.Count > 0 && SelectedScaleBarStyle.UsesSegments;
}
