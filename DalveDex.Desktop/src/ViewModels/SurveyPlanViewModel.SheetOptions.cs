using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Layout;
using DalveDex.Layout.Templates;
using DalveDex.Survey;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// Chooses and prepares the survey plan printed by the Layout module.
/// </summary>
public sealed partial class SurveyPlanViewModel : ObservableObject
{
    /// <summary>
    /// The leg-table text height in millimetres, as text. A value that parses is clamped to
    /// [1, 20]; text that does not parse clears the height. A value equal to the current height
    /// is no edit and only re-displays the current height.
    /// </summary>
    public string LegTableTextHeightText
    {
        get => LegTableTextHeight is { } h
            ? h.ToString("0.##", CultureInfo.InvariantCulture)
            : string.Empty;
        set
        {
            // Only a finite value above zero counts; 0.5 becomes 1 and 25 becomes 20, while zero,
            // negatives, NaN, infinities and unparseable text all become null, which clears the
            // height.
            double? parsed = double.TryParse(value, NumberStyles.Float,
                                             CultureInfo.InvariantCulture, out double v)
                             && v > 0 && double.IsFinite(v)
                ? Math.Clamp(v, 1, 20)
                : null;
            // Nullable comparison: null equal to null, or 12 equal to 12, is no edit. The bound
            // text is still re-raised so the box shows the stored height again, e.g. "12.00"
            // reverts to "12" and "0.5" to "1".
            if (parsed != LegTableTextHeight)
                EditLayout("Table text height", s => s with { TableText = parsed });
            else
                OnPropertyChanged(nameof(LegTableTextHeightText));
        }
    }

    /// <summary>The table and reference coordinate offsets, for display.</summary>
    public string LegTablePositionText
        => string.Create(CultureInfo.CurrentCulture,
                         $"Table {LegTableX:0.0} mm across, {LegTableY:0.0} mm down; reference {ReferenceX:0.0}, {ReferenceY:0.0}");

    /// <summary>Moves the table to absolute page coordinates, rounded to two decimals, as one
    /// edit.</summary>
    public void MoveLegTableTo(double x, double y)
    {
        // Non-finite coordinates are ignored outright, so NaN or infinity never reaches the layout
        // or the edit history.
        if (double.IsFinite(x) && double.IsFinite(y))
            EditLayout("Move table", s => s with { TableX = Math.Round(x, 2), TableY = Math.Round(y, 2) });
    }

    /// <summary>Mid-drag preview: restores the layout with the table at the given position
    /// without recording an edit.</summary>
    public void PreviewLegTableAt(double x, double y)
    {
        // A preview goes through RestoreLayout rather than EditLayout, so no undo step is recorded
        // per mouse move; the commit records the whole drag as one edit.
        if (double.IsFinite(x) && double.IsFinite(y))
            RestoreLayout(CaptureLayout() with { TableX = Math.Round(x, 2), TableY = Math.Round(y, 2) });
    }

    /// <summary>Finishes a table drag that started at (<paramref name="startX"/>,
    /// <paramref name="startY"/>).</summary>
    public void CommitLegTableDrag(double startX, double startY)
        => CommitLayoutDrag(CaptureLayout() with { TableX = startX, TableY = startY },
                            "Move table");

    /// <summary>Moves the reference coordinate to absolute page coordinates, exactly like
    /// <see cref="MoveLegTableTo"/>.</summary>
    public void MoveReferenceTo(double x, double y)
    {
        if (double.IsFinite(x) && double.IsFinite(y))
            EditLayout("Move reference coordinate", s => s with { RefX = Math.Round(x, 2), RefY = Math.Round(y, 2) });
    }

    /// <summary>Mid-drag preview: see <see cref="PreviewLegTableAt"/>.</summary>
    public void PreviewReferenceAt(double x, double y)
    {
        if (double.IsFinite(x) && double.IsFinite(y))
            RestoreLayout(CaptureLayout() with { RefX = Math.Round(x, 2), RefY = Math.Round(y, 2) });
    }

    /// <summary>Finishes a reference drag that started at (<paramref name="startX"/>,
    /// <paramref name="startY"/>) — see <see cref="CommitLegTableDrag"/>.</summary>
    public void CommitReferenceDrag(double startX, double startY)
        => CommitLayoutDrag(CaptureLayout() with { RefX = startX, RefY = startY },
                            "Move reference coordinate");

    /// <summary>Resets the table and reference coordinate offsets to (0, 0).</summary>
    public void ResetLegTable()
        => EditLayout("Reset table position", s => s with
        {
            TableX = 0, TableY = 0, RefX = 0, RefY = 0,
        });

    /// <summary>Every property notification one leg-table commit raises.</summary>
    private void NotifyLegTableEdited()
    {
        // Every property that can depend on the leg-table layout is raised here, including both
        // move-mode flags, so bound controls all refresh after one commit.
        OnPropertyChanged(nameof(LegTable));
        OnPropertyChanged(nameof(LegTableNote));
        OnPropertyChanged(nameof(SelectedLegDisplay));
        OnPropertyChanged(nameof(CalloutsVisible));
        OnPropertyChanged(nameof(ReferenceVisible));
        OnPropertyChanged(nameof(SelectedReferenceCoordinatePoint));
        OnPropertyChanged(nameof(ReferenceLinked));
        OnPropertyChanged(nameof(LegTableTextHeightText));
        OnPropertyChanged(nameof(LegTablePositionText));
        OnPropertyChanged(nameof(IsMoveLegTableMode));
        OnPropertyChanged(nameof(IsMoveReferenceMode));
    }

    /// <summary>The States a user can choose from.</summary>
    public static IReadOnlyList<string> StateChoices => NigerianAdministrativeAreas.States;

    /// <summary>The chosen State's own LGAs — empty for an unrecognised State.</summary>
    public IReadOnlyList<string> LocalGovernmentChoices
        => NigerianAdministrativeAreas.LocalGovernmentAreas(State);

    /// <summary>Whether the Local Government picker is live: the State is a recognised one.</summary>
    public bool IsLocalGovernmentEnabled => NigerianAdministrativeAreas.IsState(State);

    /// <summary>The committed State, as the combo sees it: the matching list entry, or
    /// <c>null</c> for an unrecognised value. Only list entries are committed.</summary>
    public string? StateSelection
    {
        // Only a value that resolves to a list entry is shown as selected; saved free text leaves
        // the combo empty while State keeps it.
        get => NigerianAdministrativeAreas.TryResolveState(State, out string? name) ? name : null;
        set
        {
            // Null, unrecognised text and a re-selection of the current entry are all ignored, so
            // clearing the combo or retyping the same State never raises an edit.
            if (value is not null && NigerianAdministrativeAreas.TryResolveState(value, out string? resolved)
                && resolved != StateSelection)
                State = resolved;
        }
    }

    /// <summary>The committed Local Government, as the combo sees it: this State's own list entry
    /// matching the stored text, <c>null</c> outside it. Only list entries are committed, and
    /// re-committing the value already there is no edit.</summary>
    public string? LocalGovernmentSelection
    {
        // The Local Government is resolved against the current State's list, so the same text is
        // null once the State changes to one that lacks it.
        get => NigerianAdministrativeAreas.TryResolveLocalGovernmentArea(State, LocalGovernment, out string? name)
            ? name : null;
        set
        {
            if (value is not null
                && NigerianAdministrativeAreas.TryResolveLocalGovernmentArea(State, value, out string? resolved)
                && resolved != LocalGovernmentSelection)
                LocalGovernment = resolved;
        }
    }

    /// <summary>
    /// The notice the pickers show: a saved State that is not recognised, or a saved Local
    /// Government that is not in the recognised State's list; otherwise empty.
    /// </summary>
    public string AreaNotice
    {
        get
        {
            // A blank State shows no notice; only non-blank text that does not resolve is
            // reported, and the State check takes precedence over the Local Government check.
            if (!string.IsNullOrWhiteSpace(State) && StateSelection is null)
                return "The saved State \"" + State + "\" is not one of Nigeria's States. Choose one from the list; until then it prints as saved.";
            // Without a recognised State there is no list to check against, so an unresolved Local
            // Government shows no notice.
            if (!string.IsNullOrWhiteSpace(LocalGovernment) && LocalGovernmentSelection is null)
                return StateSelection is { } stateName
                    ? $"The saved Local Government \"{LocalGovernment}\" is not an LGA of {stateName}. Choose one from the list; until then it prints as saved."
                    : string.Empty;
            return string.Empty;
        }
    }

    /// <summary>The printed State line: the formatted line for a recognised State, the saved text
    /// verbatim otherwise.</summary>
    internal string? PrintedState => StateSelection is { } name
        ? NigerianAdministrativeAreas.StateLine(name) : State;

    /// <summary>The printed Local Government line: the formatted line for a recognised LGA, the
    /// saved text verbatim otherwise.</summary>
    internal string? PrintedLocalGovernment => LocalGovernmentSelection is { } name
        ? NigerianAdministrativeAreas.LocalGovernmentLine(name) : LocalGovernment;

    /// <summary>
    /// Loads both text fields, resolving each to its list spelling where it is recognised and
    /// keeping it verbatim otherwise; loading never clears the Local Government.
    /// </summary>
    internal void LoadAreas(string state, string localGovernment)
    {
        // The flag stops OnStateChangedAreas from clearing the Local Government while State is
        // set, before the Local Government has been loaded. It is reset in finally so a throwing
        // setter cannot leave it set.
        loadingAreas = true;
        try
        {
            State = NigerianAdministrativeAreas.TryResolveState(state, out string? resolvedState) ? resolvedState : state;
            // Resolved against State as just assigned, i.e. against the list spelling when the
            // loaded State was recognised.
            LocalGovernment = NigerianAdministrativeAreas.TryResolveLocalGovernmentArea(State, localGovernment, out string? resolvedLocalGovernment)
                ? resolvedLocalGovernment : localGovernment;
        }
        finally
        {
            loadingAreas = false;
        }
        // Raised once after both fields are set, so bindings never see the new State paired with
        // the old Local Government.
        NotifyAreasChanged();
    }

    private void OnStateChangedAreas()
    {
        // Only a user change to a recognised State clears a Local Government outside its list; an
        // unrecognised State keeps the text, because it has no list to check against.
        if (!loadingAreas && !string.IsNullOrEmpty(LocalGovernment)
            && NigerianAdministrativeAreas.IsState(State) && LocalGovernmentSelection is null)
        {
            // a Local Government that is not in the newly chosen State's list is cleared
            LocalGovernment = string.Empty;
        }
        NotifyAreasChanged();
    }

    private void NotifyAreasChanged()
    {
        OnPropertyChanged(nameof(StateSelection));
        OnPropertyChanged(nameof(LocalGovernmentChoices));
        OnPropertyChanged(nameof(LocalGovernmentSelection));
        OnPropertyChanged(nameof(IsLocalGovernmentEnabled));
        OnPropertyChanged(nameof(AreaNotice));
    }

    /// <summary>The four corners the control-map solver tries.</summary>
    public static IReadOnlyList<ControlInsetPosition> SolverPositions { get; } =
    [
        ControlInsetPosition.BottomLeft,
        ControlInsetPosition.BottomRight,
        ControlInsetPosition.TopLeft,
        ControlInsetPosition.TopRight,
    ];

    /// <summary>The corners at which the control map clears the rest of the plan, ordered by the
    /// survey scale they leave (smallest denominator first), then by overhang.</summary>
    public IReadOnlyList<ControlMapSuggestion> ControlMapSuggestions
    {
        get
        {
            // Suggestions apply only to parcel maps that have both a key-plan inset and survey
            // content; otherwise the list is empty.
            if (PlanMode != SurveyPlanMode.Control || KeyPlanInset is not { } inset
                || SurveyContent is not { } survey)
                return [];
            var candidates = new List<(ControlMapSuggestion Suggestion, double Overhang)>();
            foreach (var position in SolverPositions)
            {
                var drafting = Drafting with
                {
                    // each corner is tried from its own default position, without a manual offset
                    InsetPosition = position,
                    KeyPlanOffsetXMillimetres = 0, KeyPlanOffsetYMillimetres = 0,
                };
                // Each corner gets a full layout build, because the survey scale chosen can differ
                // by corner, and that scale is what the ranking uses.
                var layout = DalveDex.Layout.PlanLayoutEngine.Build(
                    EffectiveTemplate, survey.Extent, survey.Coordinates.Count, survey.Legs.Count,
                    ParseScale(SelectedScale), SheetPaper(), SheetOrientation(),
                    control.Schedule.Count, Features.Count > 0 ? survey.DrawingExtent : null,
                    drafting);
                // Corners where the control map clashes with any element, or with the template,
                // are dropped rather than ranked.
                if (ControlMapClash(layout, survey) is not null) continue;
                double scale = layout.Scale.Scale.Denominator;
                // how far the control map's area exceeds the survey's; zero when it does not
                var patch = layout.KeyPlan;
                var geometry = layout.GeometryExtent;
                // Overhang is the control map's area less the survey's. For example, a 60 × 50 map
                // against a 40 × 40 survey gives 3000 − 1600 = 1400; a map no larger gives 0.
                double overhang = Math.Max(0,
                    patch.Height * patch.Width - geometry.Height * geometry.Width);
                string corner = position switch
                {
                    ControlInsetPosition.BottomLeft => "Bottom left",
                    ControlInsetPosition.BottomRight => "Bottom right",
                    ControlInsetPosition.TopLeft => "Top left",
                    ControlInsetPosition.TopRight => "Top right",
                    _ => position.ToString(),
                };
                candidates.Add((new ControlMapSuggestion(
                    position, scale, $"✓ {corner} — survey at 1:{scale:#,0}"), overhang));
            }
            // A smaller denominator means a larger survey scale, so it is preferred; overhang then
            // breaks ties, with less overhang first. OrderBy is stable, so exact ties keep
            // SolverPositions order.
            return [.. candidates
                .OrderBy(f => f.Suggestion.ScaleDenominator)
                .ThenBy(f => f.Overhang)
                .Select(f => f.Suggestion)];
        }
    }

    /// <summary>Rebuilds <see cref="ControlMapPositions"/> from <see cref="ControlMapSuggestions"/>.</summary>
    public void SuggestControlMapPositions()
    {
        ControlMapPositions.Clear();
        foreach (var suggestion in ControlMapSuggestions)
            ControlMapPositions.Add(suggestion);
        ControlMapPositionsNote = ControlMapPositions.Count > 0
            ? string.Empty
            : "No position keeps the control map clear of the survey, heading, scale bar and callout on this sheet. Try a smaller control scale, a larger sheet, or place it yourself.";
        OnPropertyChanged(nameof(ControlMapPositionsNote));
    }

    /// <summary>
    /// Uses a suggested corner, removing any previous manual offset so the corner actually applies.
    /// </summary>
    public void UseControlMapSuggestion(ControlMapSuggestion suggestion)
    {
        ArgumentNullException.ThrowIfNull(suggestion);
        // With rebuild suspended, zeroing both offsets triggers no rebuild at the old corner;
        // setting InsetPosition afterwards rebuilds once with the new corner and no offset.
        suspendRebuild = true;
        ControlMapX = 0;
        ControlMapY = 0;
        suspendRebuild = false;
        InsetPosition = suggestion.Position;
    }

    /// <summary>
    /// Names the first plan element the control map overlaps, returns "no room" when the control
    /// map has no usable area and "template" when the sheet template cannot hold it; <c>null</c>
    /// when it is clear.
    /// </summary>
    public static string? ControlMapClash(PlanLayout layout, PlanSurveyContent survey)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(survey);
        var patch = layout.KeyPlan;
        // An unusable control map is reported before any overlap test, since intersecting an empty
        // area means nothing.
        if (!patch.IsUsable) return "no room";
        List<(string Label, PageRect Box)> boxes =
        [
            ("survey", layout.GeometryExtent),
            ("heading", layout.HeaderTop),
            ("title lines", layout.HeaderBottom),
            ("scale bar", layout.ScaleBar),
            ("north arrow", PlanAnnotationLayout.NorthArrow(layout, survey)),
        ];
        // The coordinate callout is tested only when the plan has a coordinate tie.
        if (PlanAnnotationLayout.CoordinateTie(layout, survey) is { } callout)
            boxes.Add(("coordinate callout", PlanAnnotationLayout.TieTextBox(layout, callout)));
        // Elements that are not usable are skipped; the first overlapping element in list order
        // names the clash.
        foreach (var (label, box) in boxes)
            if (box.IsUsable && patch.Intersects(box))
                return label;
        // the control map must also fit the sheet template the layout was drafted with
        if (layout.Drafting?.SheetTemplate is { } template)
        {
            var problem = template.FitProblem(layout.Page, [("control map", patch)]);
            // Only whether a problem exists matters here; its text is not used.
            if (problem.Length > 0) return "template";
        }
        return null;
    }

    /// <summary>
    /// The shared library of sheet templates offered to every plan; may be null.
    /// </summary>
    public static DalveDex.Export.Templates.SheetTemplateLibrary? TemplateLibrary { get; set; }

    /// <summary>Every template offered for this plan: the built-in choice followed by the
    /// library's templates in its own order. Cached until <see cref="RefreshSheetTemplates"/>.</summary>
    public IReadOnlyList<SheetTemplateChoice> SheetTemplates
    {
        get
        {
            // The list is built once and reused until RefreshSheetTemplates clears it, so the
            // library is not re-listed on every binding read and the combo keeps the same
            // instances.
            if (sheetTemplates is { } cached) return cached;
            return sheetTemplates =
            [
                SheetTemplateChoice.BuiltIn,
                .. (TemplateLibrary?.List() ?? []).Select(t => new SheetTemplateChoice(t.Name, t)),
            ];
        }
    }

    /// <summary>The chosen sheet template, or null for the built-in.</summary>
    public SheetTemplate? SheetTemplate => SelectedSheetTemplate.Template;

    /// <summary>Re-reads the template list and reselects the current template by its id.</summary>
    public void RefreshSheetTemplates()
    {
        // The id is read before the cache is dropped. Reselecting by id finds the template's new
        // instance, and falls back to the built-in if the template has been removed.
        string? id = SheetTemplate?.Id;
        sheetTemplates = null;
        OnPropertyChanged(nameof(SheetTemplates));
        SelectSheetTemplate(id);
    }

    /// <summary>Selects the offered template with the given id, or the built-in when none has it.</summary>
    public void SelectSheetTemplate(string? id)
    {
        // Matching is by id, never by reference, and the built-in choice is skipped because it has
        // no template.
        SelectedSheetTemplate = SheetTemplates.FirstOrDefault(c => c.Template is not null && c.Template.Id == id)
                                ?? SheetTemplateChoice.BuiltIn;
    }

    /// <summary>Selects the given template, or the built-in for null.</summary>
    public void UseSheetTemplate(SheetTemplate? template)
    {
        // This builds a new choice that may not be one of the SheetTemplates instances.
        SelectedSheetTemplate = template is null
            ? SheetTemplateChoice.BuiltIn
            : new SheetTemplateChoice(template.Name, template);
    }

    private PaperSize SheetPaper() => SheetTemplate?.Paper ?? ResolvePaper();

    private PageOrientation SheetOrientation()
    {
        // An explicit orientation always wins; the template's orientation is used only when
        // Automatic is chosen and a template is set.
        if (SheetTemplate is not { } template || SelectedOrientation != PageOrientation.Automatic)
            return SelectedOrientation;
        return template.Orientation;
    }

    private void CheckTemplateFit()
    {
        // The problem is cleared first, so having no template or no layout leaves no stale
        // message.
        TemplateFitProblem = string.Empty;
        if (SheetTemplate is not { } template || this.Layout is not { } layout) return;
        List<(string Label, PageRect Box)> elements =
        [
            ("survey", layout.GeometryExtent),
            ("north arrow", layout.NorthArrow),
            ("scale bar", layout.ScaleBar),
            ("heading", layout.HeaderTop),
            ("origin and area lines", layout.HeaderBottom),
            ("control map", layout.KeyPlan),
        ];
        string problem = template.FitProblem(layout.Page, elements);
        TemplateFitProblem = problem.Length == 0
            ? string.Empty
            : $"{TemplateDoesNotFit} {problem} {TemplateFitOptions}";
    }

    public static IReadOnlyList<string> CoordinateTiePresets { get; } = ["Horizontal", "Two-Axis", "Reference", CustomTiePreset];

    /// <summary>The coordinate tie preset: a named style when the north arrow is aligned and the
    /// leader gap is 3 mm, "Custom" otherwise. Choosing a named preset applies all three.</summary>
    public string CoordinateTiePreset
    {
        get
        {
            // A gap that does not parse becomes −1, so it never counts as 3 mm; the tolerance
            // allows for stored text such as "3.0".
            bool standard = AlignNorthArrow
                && Math.Abs(ParseHeight(CoordinateLeaderGap).GetValueOrDefault(-1) - 3) < 1e-9;
            if (!standard) return "Custom";
            return CoordinateTieStyle switch
            {
                CoordinateTieStyle.Horizontal => "Horizontal",
                CoordinateTieStyle.TwoAxis => "Two-Axis",
                CoordinateTieStyle.Reference => "Reference",
                _ => "Custom",
            };
        }
        set
        {
            CoordinateTieStyle? style = value switch
            {
                "Horizontal" => CoordinateTieStyle.Horizontal,
                "Two-Axis" => CoordinateTieStyle.TwoAxis,
                "Reference" => CoordinateTieStyle.Reference,
                _ => null,
            };
            // Unknown names, "Custom" included, are ignored. Choosing the preset already in effect
            // is no edit.
            if (style is not { } chosen || value == CoordinateTiePreset) return;
            // The gap and the alignment are set before the style, so the last change already
            // satisfies the standard test.
            CoordinateLeaderGap = 3d.ToString(CultureInfo.InvariantCulture);
            AlignNorthArrow = true;
            CoordinateTieStyle = chosen;
            OnPropertyChanged(nameof(CoordinateTiePreset));
        }
    }

    public PlanEditMode EditMode
    {
        get => editMode;
        set
        {
            // An equal value raises nothing. Otherwise every Is…Mode flag is raised, because
            // leaving one mode also clears another flag.
            if (editMode == value) return;
            editMode = value;
            OnPropertyChanged(nameof(EditMode));
            OnPropertyChanged(nameof(IsMoveParcelMode));
            OnPropertyChanged(nameof(IsMoveTitleBlockMode));
            OnPropertyChanged(nameof(IsMoveScaleBarMode));
            OnPropertyChanged(nameof(IsMoveLegTableMode));
            OnPropertyChanged(nameof(IsMoveReferenceMode));
            OnPropertyChanged(nameof(EditModeText));
            OnPropertyChanged(nameof(HighlightRegions));
        }
    }

    public bool IsMoveParcelMode
    {
        get => EditMode == PlanEditMode.MoveParcel;
        set => SetMode(PlanEditMode.MoveParcel, value);
    }

    public bool IsMoveTitleBlockMode
    {
        get => EditMode == PlanEditMode.MoveTitleBlock;
        set => SetMode(PlanEditMode.MoveTitleBlock, value);
    }

    public bool IsMoveScaleBarMode
    {
        get => EditMode == PlanEditMode.MoveScaleBar;
        set => SetMode(PlanEditMode.MoveScaleBar, value);
    }

    public bool IsMoveLegTableMode
    {
        get => EditMode == PlanEditMode.MoveLegTable;
        set => SetMode(PlanEditMode.MoveLegTable, value);
    }

    public bool IsMoveReferenceMode
    {
        get => EditMode == PlanEditMode.MoveReference;
        set => SetMode(PlanEditMode.MoveReference, value);
    }

    public double TitleBlockX { get; private set; }
    public double TitleBlockY { get; private set; }
    public double ScaleBarX { get; private set; }
    public double ScaleBarY { get; private set; }
    public int ScaleBarSegmentCount { get; private set; }

    public bool CanUndoTitleBlock => EditHistory.CanUndo;
    public bool CanRedoTitleBlock => EditHistory.CanRedo;

    public string TitleBlockPositionText
        => string.Create(CultureInfo.CurrentCulture,
                         $"{TitleBlockX:0.0} mm across, {TitleBlockY:0.0} mm down");

    /// <summary>The hint shown for the current move mode.</summary>
    public string EditModeText => EditMode switch
    {
        PlanEditMode.MoveParcel => "Drag in the preview to move the parcel only.",
        PlanEditMode.MoveTitleBlock => LinkScaleBar
            ? "Drag in the preview to move the title block and its scale bar together."
            : "Drag in the preview to move the title block only.",
        PlanEditMode.MoveScaleBar => "Drag in the preview to move the scale bar only.",
        PlanEditMode.MoveLegTable => ReferenceFollowsTable
            ? "Drag in the preview to move the bearing and distance table; the reference coordinate above it moves with it."
            : "Drag in the preview to move the bearing and distance table only.",
        PlanEditMode.MoveReference => "Drag in the preview to move the reference coordinate only.",
        _ => "Choose what to move, then drag it in the preview.",
    };
}
