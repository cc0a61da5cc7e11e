/*
 * Collects the plan's drafting options, turns them into a PlanDrafting record for the layout
 * engine, and reports notes and warnings about the finished layout as plain strings. Scale and
 * length choices arrive as text and are read here with invariant-culture parsing; a choice that
 * cannot be read becomes null, and the caller then uses a default. Position changes go through
 * EditLayout or CommitLayoutDrag with a labelled state, and drag previews go through
 * RestoreLayout, which records nothing. Several methods raise suspendRebuild around a group of
 * property assignments and lower it before a single rebuild call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Layout;
using DalveDex.Layout.Templates;
using DalveDex.Licensing;
using DalveDex.Survey;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// Drives the survey plan preview: gathers the chosen options, rebuilds the page automatically as
/// they change, and exposes the finished <see cref="PlanControlContent"/> for the window to draw.
/// </summary>
public sealed partial class SurveyPlanViewModel : ObservableObject
{
    /// <summary>Reads a scale choice such as "1:500" or "500"; "Automatic", blank or a bad number gives none.</summary>
    private static PlanScale? ParseScale(string choice)
    {
        // Returning null here makes EffectiveKeyPlan keep the inset's supplied scale instead of
        // replacing it.
        if (string.IsNullOrWhiteSpace(choice) || choice.Equals("Automatic", StringComparison.OrdinalIgnoreCase))
            return null;
        // Only the text after the first colon is read, so "1:500" and "500" both give 500, and
        // "2:500" also gives 500 because the left side is dropped.
        ReadOnlySpan<char> text = choice.AsSpan();
        int colon = text.IndexOf(':');
        if (colon >= 0)
            text = text[(colon + 1)..];
        // The negated comparison also rejects NaN, since any comparison with NaN is false; "1:0",
        // "1:-5" and "1:abc" all give null, while NumberStyles.Float lets "1: 500" through with
        // its space.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double denominator) || !(denominator > 0))
            return null;
        return PlanScale.FromDenominator(denominator);
    }

    /// <summary>How all drawn text is set; displayed numbers are unaffected.</summary>
    public static IReadOnlyList<PlanTextCase> TextCases { get; } = System.Enum.GetValues<PlanTextCase>();

    /// <summary>The installed font families offered for drawn text.</summary>
    public static IReadOnlyList<string> InstalledFonts { get; } = [.. FontChoices.Installed()];

    /// <summary>Each kind of drawn text mapped to its own style, as set up in Text Styles.</summary>
    public IReadOnlyDictionary<PlanFontRole, PlanTextStyle> RoleStyles => roleStyles;

    /// <summary>
    /// ToDictionary builds a new map, so later changes to the caller's dictionary do not reach the
    /// preview; a null argument throws before any state changes, and the whole preview is then
    /// rebuilt.
    /// </summary>
    public void SetRoleStyles(IReadOnlyDictionary<PlanFontRole, PlanTextStyle> styles)
    {
        System.ArgumentNullException.ThrowIfNull(styles);
        roleStyles = styles.ToDictionary(kv => kv.Key, kv => kv.Value);
        RebuildAll();
    }

    /// <summary>
    /// Exactly two modes are offered to the picker, in this order.
    /// </summary>
    public static IReadOnlyList<SurveyPlanMode> PlanModes { get; } = [SurveyPlanMode.Normal, SurveyPlanMode.Control];

    public static IReadOnlyList<ControlInsetPosition> InsetPositions { get; } = Enum.GetValues<ControlInsetPosition>();

    public static IReadOnlyList<ControlInsetSize> InsetSizes { get; } = Enum.GetValues<ControlInsetSize>();

    /// <summary>
    /// The list starts with "Automatic", followed by each candidate written as "1:" plus its
    /// invariant-culture denominator, which is the form ParseScale reads back.
    /// </summary>
    public static IReadOnlyList<string> InsetScales { get; } =
        ["Automatic", .. KeyPlanContent.CandidateScales.Select(static d => "1:" + d.ToString(CultureInfo.InvariantCulture))];

    public bool IsControlPlan => PlanMode == SurveyPlanMode.Control;

    public bool IsCustomInsetSize => InsetSize == ControlInsetSize.Custom;

    public bool IsCustomInsetPosition => InsetPosition == ControlInsetPosition.Custom;

    /// <summary>The control survey's inset as supplied, before the chosen scale and reference station are applied.</summary>
    public KeyPlanContent? KeyPlanInset { get; private set; }

    public bool HasKeyPlan => KeyPlanInset is not null;

    /// <summary>The inset with the chosen scale and reference station applied, or null when there is none.</summary>
    public KeyPlanContent? EffectiveKeyPlan
    {
        get
        {
            if (KeyPlanInset is null)
                return null;
            // A readable InsetScale replaces the scale on a copy made with the with expression;
            // otherwise the supplied scale stays.
            KeyPlanContent plan = ParseScale(InsetScale) is { } scale
                ? KeyPlanInset with { Scale = scale }
                : KeyPlanInset;
            // A non-empty ReferenceControl overrides the station; an empty one falls back to the
            // inset's own reference station.
            return plan with { ReferenceStation = ReferenceControl.Length > 0 ? ReferenceControl : KeyPlanInset.ReferenceStation };
        }
    }

    public static IReadOnlyList<KeyPlanFrameShape> FrameShapes { get; } = Enum.GetValues<KeyPlanFrameShape>();

    /// <summary>The stations of the control survey, for choosing the reference station.</summary>
    public IReadOnlyList<string> ReferenceControls =>
        [.. KeyPlanInset?.Stations.Select(s => s.Id) ?? Array.Empty<string>()];

    /// <summary>
    /// Formatted in the current culture to one decimal place; offsets 12.34 and -5 read "12.3 mm
    /// across, -5.0 mm down".
    /// </summary>
    public string ControlMapPositionText =>
        string.Format(CultureInfo.CurrentCulture, "{0:0.0} mm across, {1:0.0} mm down", ControlMapX, ControlMapY);

    /// <summary>
    /// Nudges add to the current offsets and pass through MoveControlMapTo, so they get the same
    /// finiteness check and rounding.
    /// </summary>
    public void NudgeControlMap(double dx, double dy) => MoveControlMapTo(ControlMapX + dx, ControlMapY + dy);

    public void MoveControlMapTo(double x, double y)
    {
        // NaN or infinite input is dropped without recording an edit.
        if (!double.IsFinite(x) || !double.IsFinite(y))
            return;
        // Offsets are rounded to hundredths of a millimetre before the labelled edit is made.
        EditLayout("Move control map", st => st with { MapX = Math.Round(x, 2), MapY = Math.Round(y, 2) });
    }

    public void ResetControlMap() => MoveControlMapTo(0, 0);

    /// <summary>Moves the control map against the inner frame: negative to the left or top, positive to
    /// the right or bottom, zero to the centre; null leaves that direction alone.</summary>
    public void AlignControlMap(int? horizontal, int? vertical)
    {
        PlanLayout? layout = Layout;
        // Alignment needs the drawn key plan rectangle, so nothing happens without a layout or
        // when that rectangle is unusable.
        if (layout is null || !layout.KeyPlan.IsUsable)
            return;
        PageRect map = layout.KeyPlan;
        PageRect frame = layout.FrameInner;
        // ControlMapX and ControlMapY are offsets rather than page positions, so each direction
        // adds the gap between the target edge and the map's drawn edge.
        double x = ControlMapX;
        double y = ControlMapY;
        if (horizontal is { } across)
        {
            // For example, with frame.Right at 400, map width 100 and map.X at 250, aligning right
            // gives a target of 300 and adds 50 to the offset.
            double left = across < 0 ? frame.X : across > 0 ? frame.Right - map.Width : frame.Centre.X - map.Width / 2;
            x += left - map.X;
        }
        if (vertical is { } down)
        {
            double top = down < 0 ? frame.Y : down > 0 ? frame.Bottom - map.Height : frame.Centre.Y - map.Height / 2;
            y += top - map.Y;
        }
        MoveControlMapTo(x, y);
    }

    public string ControlMapOverlap
    {
        get
        {
            PlanLayout? layout = Layout;
            if (layout is null || !layout.KeyPlan.IsUsable)
                return string.Empty;
            // The survey extent is always tested, but each header rectangle is tested only when it
            // is usable.
            bool overlaps = layout.KeyPlan.Intersects(layout.GeometryExtent)
                || (layout.HeaderTop.IsUsable && layout.KeyPlan.Intersects(layout.HeaderTop))
                || (layout.HeaderBottom.IsUsable && layout.KeyPlan.Intersects(layout.HeaderBottom));
            return overlaps
                ? "The control map overlaps the survey or its heading. Move the control map, or choose another placement."
                : string.Empty;
        }
    }

    public string ControlPlanNote
    {
        get
        {
            // The checks run in this order: not a control plan gives no note, a missing inset asks
            // for setup, and otherwise a note appears only when a layout exists but its key plan
            // rectangle is unusable.
            if (PlanMode != SurveyPlanMode.Control)
                return string.Empty;
            if (KeyPlanInset is null)
                return "No control survey has been set up, so the control inset has nothing to show. Set one up under Survey, Control Survey.";
            PlanLayout? layout = Layout;
            return layout is null || layout.KeyPlan.IsUsable
                ? string.Empty
                : "This sheet is too small to hold a control inset beside the parcel. Choose a larger sheet.";
        }
    }

    public void SetKeyPlan(KeyPlanContent? keyPlan, bool show)
    {
        // The inset and its two dependent properties are announced before any scale or mode
        // change.
        KeyPlanInset = keyPlan;
        OnPropertyChanged(nameof(KeyPlanInset));
        OnPropertyChanged(nameof(HasKeyPlan));
        suspendRebuild = true;
        // The supplied scale fills InsetScale only while the choice is still "Automatic", so a
        // scale the user picked survives; the denominator is written with no decimals, so 499.6
        // becomes "1:500".
        if (keyPlan?.Scale is { } scale && InsetScale == "Automatic")
            InsetScale = "1:" + scale.Denominator.ToString("0", CultureInfo.InvariantCulture);
        // The switch to the control plan happens only when asked, when an inset exists, and when
        // planModeRestored is false.
        if (show && keyPlan is not null && !planModeRestored)
            PlanMode = SurveyPlanMode.Control;
        suspendRebuild = false;
        // One RebuildAll runs after both the InsetScale and PlanMode assignments.
        RebuildAll();
    }

    /// <summary>Falls back to the plain sheet when the control plan is not licensed, remembering the choice.</summary>
    public void EnforceLicence()
    {
        // The check runs only while the control plan is chosen; after falling back, Control is
        // recorded in preservedPlanMode.
        if (PlanMode == SurveyPlanMode.Control && !LicenseGate.Allows(LicensedFeature.ControlSurvey))
        {
            PlanMode = SurveyPlanMode.Normal;
            preservedPlanMode = SurveyPlanMode.Control;
        }
    }

    public IReadOnlyList<string> PointIds => [.. points.Select(p => p.Id)];

    public IReadOnlyDictionary<PlanFontRole, string> Fonts => fonts;

    /// <summary>The drafting settings for the layout, gathered from every option.</summary>
    public PlanDrafting Drafting
    {
        get
        {
            // The effective inset is read once here and used for the extent, the scale and the
            // shortest leg.
            KeyPlanContent? keyPlan = EffectiveKeyPlan;
            // Legs flagged IsCal or IsChain are left out; DefaultIfEmpty turns an empty set into 0
            // rather than an exception, and a missing inset gives null.
            double? shortestLeg = keyPlan?.Legs
                .Where(l => !l.IsCal && !l.IsChain)
                .Select(l => l.Leg.Distance.Metres)
                .DefaultIfEmpty()
                .Min();
            // IndexOf gives -1 for an id that is not among the points, and Math.Max turns that
            // into 0, the first point. Unreadable text falls back to a 3 mm leader gap, a 150 by
            // 110 mm inset and a zero inset position. A zero shortest leg becomes null, and the
            // control mode is passed only when an inset exists. Both dictionaries are copied, so
            // later edits here do not change a PlanDrafting already built.
            return new PlanDrafting
            {
                OffsetXMillimetres = OffsetX,
                OffsetYMillimetres = OffsetY,
                ReferencePointIndex = Math.Max(0, PointIds.ToList().IndexOf(SelectedReferencePoint)),
                TextHeightMetres = AutomaticTextHeight ? null : ParseHeight(CustomTextHeight),
                AlignNorthArrowWithReference = AlignNorthArrow,
                AutoQleaderCrowdedLabels = AutoQleaderCrowdedLabels,
                CoordinateLeaderGapMillimetres = ParseHeight(CoordinateLeaderGap) ?? 3,
                CoordinateTieStyle = CoordinateTieStyle,
                MasterFont = string.IsNullOrWhiteSpace(MasterFont) ? null : MasterFont,
                UseMasterFont = UseMasterFont,
                MasterBold = MasterBold,
                MasterItalic = MasterItalic,
                TextCase = TextCase,
                RoleStyles = new Dictionary<PlanFontRole, PlanTextStyle>(roleStyles),
                OuterBorderMillimetres = ParseHeight(OuterBorder),
                InnerBorderMillimetres = ParseHeight(InnerBorder),
                PlanMode = PlanMode == SurveyPlanMode.Control && KeyPlanInset is not null
                    ? SurveyPlanMode.Control
                    : SurveyPlanMode.Normal,
                InsetPosition = InsetPosition,
                SheetTemplate = SheetTemplate,
                KeyPlanFrameShape = KeyPlanFrameShape,
                KeyPlanOffsetXMillimetres = ControlMapX,
                KeyPlanOffsetYMillimetres = ControlMapY,
                TitleBlockOffsetXMillimetres = TitleBlockX,
                TitleBlockOffsetYMillimetres = TitleBlockY,
                TitleBlockLinksScaleBar = LinkScaleBar,
                ScaleBarOffsetXMillimetres = ScaleBarX,
                ScaleBarOffsetYMillimetres = ScaleBarY,
                ScaleBarStyleName = ScaleBarStyleName.Length > 0 ? ScaleBarStyleName : null,
                ScaleBarSegments = ScaleBarSegmentCount,
                LegDisplay = LegDisplay,
                ShowCoordinateCallouts = ShowCoordinateCallouts,
                LegTableOffsetXMillimetres = LegTableX,
                LegTableOffsetYMillimetres = LegTableY,
                LegTableTextHeightMillimetres = LegTableTextHeight,
                ShowReferenceCoordinate = ShowReferenceCoordinate,
                ReferenceCoordinatePointIndex = Math.Max(0, PointIds.ToList().IndexOf(SelectedReferenceCoordinatePoint)),
                ReferenceCoordinateOffsetXMillimetres = ReferenceX,
                ReferenceCoordinateOffsetYMillimetres = ReferenceY,
                ReferenceFollowsTable = ReferenceFollowsTable,
                KeyPlanExtent = keyPlan?.Extent,
                KeyPlanShortestLegMetres = shortestLeg is > 0 and var shortest ? shortest : null,
                KeyPlanScale = keyPlan?.Scale,
                InsetSize = InsetSize,
                InsetWidthMillimetres = ParseHeight(InsetWidth) ?? 150,
                InsetHeightMillimetres = ParseHeight(InsetHeight) ?? 110,
                InsetXMillimetres = ParseHeight(InsetX) ?? 0,
                InsetYMillimetres = ParseHeight(InsetY) ?? 0,
                Fonts = new Dictionary<PlanFontRole, string>(fonts),
            };
        }
    }

    /// <summary>
    /// Reads the scale from the current layout and asks Drafting for the height both in metres and
    /// in paper millimetres at that scale.
    /// </summary>
    public string TextHeightDescription
    {
        get
        {
            PlanLayout? layout = Layout;
            if (layout is null)
                return string.Empty;
            return string.Format(
                CultureInfo.CurrentCulture,
                "{0:0.###} at {1} ({2:0.0#} mm on paper){3}",
                Drafting.TextHeightMetresAt(layout.Scale.Scale),
                layout.Scale.Scale,
                Drafting.TextHeightMillimetresAt(layout.Scale.Scale),
                AutomaticTextHeight ? ": automatic, 1.2 × scale / 500" : ": custom");
        }
    }

    /// <summary>
    /// These two forward EditHistory state; NotifyPosition raises their change events.
    /// </summary>
    public bool CanUndoPosition => EditHistory.CanUndo;

    public bool CanRedoPosition => EditHistory.CanRedo;

    public void MoveParcelTo(double x, double y)
    {
        // Non-finite positions are ignored; finite ones are rounded to hundredths and recorded as
        // a "Move parcel" edit.
        if (double.IsFinite(x) && double.IsFinite(y))
            EditLayout("Move parcel", st => st with { OffsetX = Math.Round(x, 2), OffsetY = Math.Round(y, 2) });
    }

    /// <summary>Shows the parcel at a position while it is dragged, without recording an edit.</summary>
    public void PreviewParcelAt(double x, double y)
    {
        // RestoreLayout applies the altered snapshot directly, so a drag can update the preview
        // many times without adding history.
        if (double.IsFinite(x) && double.IsFinite(y))
            RestoreLayout(CaptureLayout() with { OffsetX = Math.Round(x, 2), OffsetY = Math.Round(y, 2) });
    }

    /// <summary>Records a finished drag as one edit, undoing back to where it started.</summary>
    public void CommitDrag(double startX, double startY) =>
        CommitLayoutDrag(CaptureLayout() with { OffsetX = startX, OffsetY = startY }, "Move parcel");

    /// <summary>
    /// Undo and redo act on the shared EditHistory, which also holds the control map and display
    /// edits made through EditLayout.
    /// </summary>
    public void UndoPosition() => EditHistory.Undo();

    public void RedoPosition() => EditHistory.Redo();

    public void AlignParcel(PlanLayoutEngine.Horizontal horizontal, PlanLayoutEngine.Vertical vertical)
    {
        // Offsets are worked out from the layout with the parcel at zero offset, so the result
        // does not depend on where the parcel sits now.
        PlanLayout? layout = UndraftedLayout();
        if (layout is null)
            return;
        (double x, double y) = PlanLayoutEngine.OffsetFor(layout, horizontal, vertical, 12);
        MoveParcelTo(x, y);
    }

    public void AlignParcelHorizontally(PlanLayoutEngine.Horizontal horizontal)
    {
        // Only Item1 of a computation made with vertical centring is used, and the current OffsetY
        // is kept; the vertical method mirrors this.
        if (UndraftedLayout() is { } layout)
            MoveParcelTo(PlanLayoutEngine.OffsetFor(layout, horizontal, PlanLayoutEngine.Vertical.Centre, 12).Item1, OffsetY);
    }

    public void AlignParcelVertically(PlanLayoutEngine.Vertical vertical)
    {
        if (UndraftedLayout() is { } layout)
            MoveParcelTo(OffsetX, PlanLayoutEngine.OffsetFor(layout, PlanLayoutEngine.Horizontal.Centre, vertical, 12).Item2);
    }

    /// <summary>
    /// Centring is alignment to the centre on both axes, so it records one "Move parcel" edit.
    /// </summary>
    public void CentreParcel() => AlignParcel(PlanLayoutEngine.Horizontal.Centre, PlanLayoutEngine.Vertical.Centre);

    public void ResetParcelPosition() => MoveParcelTo(0, 0);

    /// <summary>Sets the family for one kind of text; blank returns it to the default.</summary>
    public void SetFont(PlanFontRole role, string family)
    {
        // A blank family removes the role's entry instead of storing an empty name.
        if (string.IsNullOrWhiteSpace(family))
            fonts.Remove(role);
        else
            fonts[role] = family;
        OnPropertyChanged(nameof(Fonts));
        RebuildAll();
    }

    public void SetFonts(IReadOnlyDictionary<PlanFontRole, string> chosen)
    {
        System.ArgumentNullException.ThrowIfNull(chosen);
        // The whole map is replaced, and entries with blank families are dropped on the way in.
        fonts = chosen
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        OnPropertyChanged(nameof(Fonts));
        RebuildAll();
    }

    public bool IsCustomTextHeight => !AutomaticTextHeight;

    public static IReadOnlyList<CoordinateTieStyle> CoordinateTieStyles { get; } = Enum.GetValues<CoordinateTieStyle>();

    /// <summary>The layout as it would be with the parcel centred, for working out alignment offsets.</summary>
    private PlanLayout? UndraftedLayout()
    {
        PlanLayout? layout = Layout;
        if (layout is null)
            return null;
        // The current layout is redrafted with every option except the parcel offsets, which are
        // forced to zero.
        return PlanLayoutEngine.ApplyDrafting(layout, SurveyContent.Extent,
            Drafting with { OffsetXMillimetres = 0, OffsetYMillimetres = 0 });
    }

    private void SetOffsetsQuietly(double x, double y)
    {
        // The flag is up while both offsets change, and the layout and title block are rebuilt
        // once after both are set, rather than through RebuildAll.
        suspendRebuild = true;
        OffsetX = Math.Round(x, 2);
        OffsetY = Math.Round(y, 2);
        suspendRebuild = false;
        RebuildLayout();
        RebuildTitleBlock();
        // Undo and redo availability is re-announced because this path can run after the history
        // changes.
        NotifyPosition();
    }

    private void NotifyPosition()
    {
        OnPropertyChanged(nameof(CanUndoPosition));
        OnPropertyChanged(nameof(CanRedoPosition));
    }

    private void UpdateLabelConflicts()
    {
        // Cleared first, so a layout without point labels or a survey without a boundary ends with
        // no warning.
        LabelConflicts = string.Empty;
        if (Layout is { } layout && SurveyContent is { HasBoundary: true } survey && layout.Template.ShowPointLabels)
        {
            // Only labels that Compose marks as conflicting are listed, by their text, in layout
            // order.
            List<string> crowded = PlanAnnotationLayout.Compose(layout, survey, null).Labels
                .Where(p => p.Conflict)
                .Select(p => p.Text)
                .ToList();
            if (crowded.Count > 0)
                LabelConflicts = "Crowded: the names " + string.Join(", ", crowded)
                    + " are outside the parcel but touch other annotation. Try a larger scale, a smaller text height, or moving the parcel.";
        }
        // TextHeightDescription is announced here too, so its text is refreshed whenever conflicts
        // are recomputed.
        OnPropertyChanged(nameof(LabelConflicts));
        OnPropertyChanged(nameof(HasLabelConflicts));
        OnPropertyChanged(nameof(TextHeightDescription));
    }

    public bool HasLabelConflicts => LabelConflicts.Length > 0;

    /// <summary>A positive length under 1000, or none when blank or out of range.</summary>
    private static double? ParseHeight(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0 && value < 1000
            ? value
            : null;

    /// <summary>
    /// Pairs each leg display mode with its label; SelectedLegDisplay looks up entries here by
    /// Mode.
    /// </summary>
    public static IReadOnlyList<LegDisplayChoice> LegDisplayChoices { get; } =
    [
        new(PlanLegDisplay.Labels, "On the plan"),
        new(PlanLegDisplay.Table, "In a table"),
        new(PlanLegDisplay.Both, "On the plan and in a table"),
        new(PlanLegDisplay.None, "Not shown"),
    ];

    public double LegTableX { get; private set; }

    public double LegTableY { get; private set; }

    public double ReferenceX { get; private set; }

    public double ReferenceY { get; private set; }

    public PlanLegDisplay LegDisplay { get; private set; }

    public bool ShowReferenceCoordinate { get; private set; }

    public double? LegTableTextHeight { get; private set; }

    /// <summary>
    /// Computed again on every read and null without both a layout and survey content; LegTableNote
    /// reads it as well.
    /// </summary>
    public LegTableGeometry? LegTable =>
        Layout is { } layout && SurveyContent is { } survey
            ? LegTableLayout.Compute(layout, survey)
            : null;

    /// <summary>
    /// A note appears only when Overlaps is non-empty, and that text is inserted into the message
    /// unchanged.
    /// </summary>
    public string LegTableNote =>
        LegTable is { Overlaps: { Length: > 0 } overlaps }
            ? "There is no clear place for the table on this sheet (it would touch " + overlaps + "). Move it by hand, use a larger sheet, or divide fewer rows."
            : string.Empty;

    public LegDisplayChoice SelectedLegDisplay
    {
        // Returns the choice whose Mode matches the current LegDisplay.
        get => LegDisplayChoices.First(c => c.Mode == LegDisplay);
        set
        {
            // A null value or the mode already in use is ignored, so rebinding adds no history;
            // otherwise the edit is labelled with the choice's title.
            if (value is not null && value.Mode != LegDisplay)
                EditLayout("Show legs: " + value.Title, s => s with { LegDisplay = value.Mode });
        }
    }

    public bool CalloutsVisible
    {
        get => ShowCoordinateCallouts;
        set
        {
            // Only a real change creates an edit, and the label says which way it went.
            if (value != ShowCoordinateCallouts)
                EditLayout(value ? "Show coordinate callouts" : "Hide coordinate callouts", s => s with { Callouts = value });
        }
    }

    public bool ReferenceVisible
    {
        get => ShowReferenceCoordinate;
        set
        {
            // As with callouts, setting the current value records nothing.
            if (value != ShowReferenceCoordinate)
                EditLayout(value ? "Show reference coordinate" : "Hide reference coordinate", s => s with { ShowRef = value });
        }
    }

    /// <summary>The point whose coordinate is shown as the reference; the first point when none valid is chosen.</summary>
    public string SelectedReferenceCoordinatePoint
    {
        get
        {
            // A stored id that is empty or no longer among the points falls back to the first
            // point, and an empty string is given when there are no points.
            if (ReferenceCoordinatePoint.Length > 0 && PointIds.Contains(ReferenceCoordinatePoint))
                return ReferenceCoordinatePoint;
            return PointIds.Count > 0 ? PointIds[0] : string.Empty;
        }
        set
        {
            // The setter compares against this effective choice, so explicitly picking the
            // fallback first point records no edit.
            if (!string.IsNullOrEmpty(value) && !string.Equals(value, SelectedReferenceCoordinatePoint, StringComparison.Ordinal))
                EditLayout("Reference coordinate point " + value, s => s with { RefPoint = value });
        }
    }

    public bool ReferenceLinked
    {
        get => ReferenceFollowsTable;
        set
        {
            // Only a change to ReferenceFollowsTable is recorded, labelled by direction.
            if (value != ReferenceFollowsTable)
                EditLayout(value ? "Link reference coordinate to table" : "Unlink reference coordinate", s => s with { RefLink = value });
        }
    }
}
