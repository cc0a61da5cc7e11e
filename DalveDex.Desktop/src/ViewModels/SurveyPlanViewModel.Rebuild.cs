/*
 * Holds the survey-plan dialog's state and keeps a derived chain of results in step with it:
 * survey content, then page layout, then title block, then the paged document. Each step reads the
 * previous step's result, so the rebuild order cannot be reversed. The constructor runs the chain
 * once directly; later changes go through guarded entry points that either rebuild everything or
 * only the layout onward. When a new layout changes the page size, hand-placed offsets are scaled
 * to the new page and the layout is composed again. ToSettings turns the same state into a
 * PlanSettings record, writing enums as their names and blank optional text as null.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Core.Commands;
using DalveDex.Core.Precision;
using DalveDex.Geometry;
using DalveDex.Layout;
using DalveDex.Survey;
using DalveDex.Survey.Control;

using DalveDex.Layout.Rendering;
using DalveDex.Core.Diagnostics;
using DalveDex.Data.Project;

namespace DalveDex.Desktop.ViewModels;

//
// The survey-plan dialog's working state: the template being laid out, the
// paper, orientation and scale, and every piece of wording the plan carries.
// It re-derives the sketch from the survey and re-runs the layout engine as
// the controls change, so the preview always reflects what would print.
//
public sealed partial class SurveyPlanViewModel : ObservableObject
{
    /// <summary>
    /// RebuildSurvey copies this collection into the survey content, so edits show in the preview
    /// only after the next survey rebuild; a non-empty list also makes the layout size itself to
    /// the drawing extent.
    /// </summary>
    public ObservableCollection<PlanFeature> Features { get; } = [];

    /// <summary>
    /// Unparsable or out-of-range text falls back to defaults, so "abc" as a custom width is stored
    /// as 300. An automatic text height is stored as null, and a preserved plan mode wins over the
    /// current one. Role styles become "B", "I", "BI" or an empty string, where a null Bold or
    /// Italic counts as off.
    /// </summary>
    public PlanSettings ToSettings() => new()
    {
        ProjectName = ProjectName, Template = SelectedTemplate.Name, Paper = SelectedPaperName,
        CustomWidthMillimetres = ParseMm(CustomWidth, 300.0), CustomHeightMillimetres = ParseMm(CustomHeight, 500.0),
        Orientation = SelectedOrientation.ToString(), Scale = SelectedScale,
        Owner = Owner, Client = Client, Town = Town, Street = Street, Location = Location,
        LocalGovernment = LocalGovernment, State = State,
        Surveyor = Surveyor, SurveyFirm = SurveyFirm, PlanNumber = PlanNumber,
        OffsetXMillimetres = OffsetX, OffsetYMillimetres = OffsetY,
        ReferencePoint = SelectedReferencePoint,
        TextHeight = AutomaticTextHeight ? null : Drafting.TextHeightMetres,
        AlignNorthArrow = AlignNorthArrow,
        CoordinateLeaderGapMillimetres = ParseHeight(CoordinateLeaderGap) ?? 3.0,
        CoordinateTieStyle = CoordinateTieStyle.ToString(),
        PlanAppearance = Appearance.ToString(),
        PlanMode = (preservedPlanMode ?? PlanMode).ToString(),
        InsetPosition = InsetPosition.ToString(),
        ControlMapFrame = KeyPlanFrameShape.ToString(),
        Registration = Registration,
        Purpose = Purpose, DrawnBy = DrawnBy, SurveyedBy = SurveyedBy,
        FirmRegistration = FirmRegistration, ProjectNumber = ProjectNumber,
        SheetTemplateId = SheetTemplate?.Id,
        NorthArrowStyle = DalveDex.Layout.Rendering.NorthArrowStyles.OverrideName(NorthArrowStyle),
        ControlMapXMillimetres = ControlMapX,
        ControlMapYMillimetres = ControlMapY,
        TitleBlockXMillimetres = TitleBlockX,
        TitleBlockYMillimetres = TitleBlockY,
        TitleBlockLinksScaleBar = LinkScaleBar,
        ScaleBarXMillimetres = ScaleBarX,
        ScaleBarYMillimetres = ScaleBarY,
        ScaleBarStyle = ScaleBarStyleName.Length > 0 ? ScaleBarStyleName : null,
        ScaleBarSegments = ScaleBarSegmentCount,
        LegDisplay = LegDisplay.ToString(),
        ShowCoordinateCallouts = ShowCoordinateCallouts,
        LegTableXMillimetres = LegTableX,
        LegTableYMillimetres = LegTableY,
        LegTableTextHeightMillimetres = LegTableTextHeight,
        ShowReferenceCoordinate = ShowReferenceCoordinate,
        ReferenceCoordinatePoint = ReferenceCoordinatePoint.Length > 0 ? ReferenceCoordinatePoint : null,
        ReferenceCoordinateXMillimetres = ReferenceX,
        ReferenceCoordinateYMillimetres = ReferenceY,
        ReferenceFollowsTable = ReferenceFollowsTable,
        ReferenceControl = ReferenceControl.Length > 0 ? ReferenceControl : null,
        InsetSize = InsetSize.ToString(),
        InsetWidthMillimetres = ParseHeight(InsetWidth) ?? 150.0,
        InsetHeightMillimetres = ParseHeight(InsetHeight) ?? 110.0,
        InsetXMillimetres = ParseHeight(InsetX) ?? 0.0,
        InsetYMillimetres = ParseHeight(InsetY) ?? 0.0,
        InsetScale = InsetScale,
        MasterFont = MasterFont, UseMasterFont = UseMasterFont,
        MasterBold = MasterBold, MasterItalic = MasterItalic,
        TextCase = TextCase.ToString(),
        OuterBorderMillimetres = Drafting.OuterBorderMillimetres,
        InnerBorderMillimetres = Drafting.InnerBorderMillimetres,
        // The whole hierarchy, not just the four DrawingFormat settings - the export
        // must print what the preview drew.
        RoleStyles = roleStyles.ToDictionary(kv => kv.Key.ToString(), kv =>
            (kv.Value.Bold == true ? "B" : string.Empty) + (kv.Value.Italic == true ? "I" : string.Empty)),
        Fonts = fonts.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
        Features = [.. Features.Select(f => new PlanFeatureRecord(
            f.Kind.ToString(), f.Name, f.WidthMetres,
            (IReadOnlyList<double[]>)[.. f.Points.Select(p => new[] { p.Easting, p.Northing })])
            {
                // Enum-valued feature properties are stored by name, so renaming an enum member
                // breaks reading back older saved plans.
                Status = f.Status.ToString(), Placement = f.Placement.ToString(), Side = f.Side,
                OffsetMetres = f.OffsetMetres,
                ExtendStartMetres = f.ExtendStartMetres, ExtendEndMetres = f.ExtendEndMetres,
                EdgeFrom = f.EdgeFrom, EdgeTo = f.EdgeTo,
                // Preserved so a drawing opens as it was drawn, not as the defaults.
                LineWidthMillimetres = f.LineWidthMillimetres, Colour = f.Colour,
                DashMillimetres = f.DashMillimetres, GapMillimetres = f.GapMillimetres,
                LabelPosition = f.LabelPosition,
            })],
    };

    // The paper the plan is printed on: the named sheet in the chosen
    // orientation, or the custom size the user typed.
    private PaperSize ResolvePaper() => SelectedPaperName == "Custom"
        ? PaperSize.Custom(
            "Custom",
            ParseMm(CustomWidth, 300.0),
            ParseMm(CustomHeight, 500.0))
        : PaperSize.FromName(SelectedPaperName);

    // A template knows what it wants shown. These follow it; the user can
    // still override afterwards.
    private void ApplyTemplateDefaults(SurveyPlanTemplate t)
    {
        // Only display toggles are set here; paper, orientation and scale are left as the user
        // chose them.
        ShowPointLabels = t.ShowPointLabels;
        ShowDimensions = t.AnnotateLegs;
        ShowCoordinateTie = t.ShowCoordinateTie;
        // Any placement other than None turns the arrow on, whatever the arrow's position.
        ShowNorthArrow = t.NorthArrow != NorthArrowPlacement.None;
        ShowFeatures = t.ShowFeatures;
        // Area is always switched on, whatever the template says.
        ShowArea = true;
    }

    /// <summary>
    /// Full rebuild entry point: survey, layout and title block in that order, gated by
    /// rebuildGuard.
    /// </summary>
    private void RebuildAll()
    {
        // A control change propagates through several properties which each dirty
        // the preview; the guard collapses that to one rebuild, and counts any runaway.
        using var scope = rebuildGuard.Enter();
        // A null scope means the guard refused entry, and the call returns without rebuilding
        // anything.
        if (scope is null) return;
        RebuildAllCore();
    }

    private void RebuildAllCore()
    {
        // While rebuilds are suspended the call does nothing, and it does not queue a rebuild for
        // later.
        if (suspendRebuild) return;
        RebuildSurvey();
        RebuildLayout();
        RebuildTitleBlock();
    }

    /// <summary>
    /// Parses invariant-culture text in millimetres and accepts only 50 to 5000 mm. "594" gives
    /// 594, "20" gives the fallback, and "1,5" also gives the fallback because a comma is not a
    /// decimal point here.
    /// </summary>
    private static double ParseMm(string? text, double fallback)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
           && value >= 50.0 && value <= 5000.0
            ? value
            : fallback;
}

public sealed partial class SurveyPlanViewModel
{
    /// <summary>
    /// Each [ObservableProperty] field produces a public property (Owner, Street, and so on) that
    /// raises PropertyChanged when set; ToSettings and BuildTitleBlock read those properties.
    /// </summary>
    [ObservableProperty] private string owner = string.Empty;
    [ObservableProperty] private string street = string.Empty;
    [ObservableProperty] private string surveyFirm = string.Empty;
    /// <summary>
    /// These defaults match the fallbacks ParseMm is given for custom paper, so a blank box and the
    /// initial value give the same sheet.
    /// </summary>
    [ObservableProperty] private string customWidth = "300";
    [ObservableProperty] private string customHeight = "500";
    [ObservableProperty] private bool showPointLabels = true;
    [ObservableProperty] private bool showDimensions = true;
    [ObservableProperty] private bool showArea = true;
    [ObservableProperty] private bool showNorthArrow = true;
    [ObservableProperty] private bool showCoordinateTie = true;
    [ObservableProperty] private bool showFeatures = true;
    /// <summary>
    /// ToSettings passes this through NorthArrowStyles.OverrideName instead of storing the display
    /// text as it stands.
    /// </summary>
    [ObservableProperty] private string northArrowStyle = "Use default";
    /// <summary>
    /// Separate from layoutGuard, so full rebuilds and layout-only rebuilds are gated
    /// independently.
    /// </summary>
    private readonly ReentryGuard rebuildGuard = new("Survey plan rebuild", 8);
    /// <summary>
    /// Warning shows this before any control-map overlap, but only when the survey is not clipped.
    /// </summary>
    public string TemplateFitProblem { get; private set; } = string.Empty;

    [ObservableProperty] private string selectedScale = "Automatic";
    [ObservableProperty] private string client = string.Empty;
    [ObservableProperty] private string location = string.Empty;
    [ObservableProperty] private string town = string.Empty;
    [ObservableProperty] private string localGovernment = string.Empty;
    [ObservableProperty] private string state = string.Empty;
    [ObservableProperty] private string surveyor = string.Empty;
    [ObservableProperty] private string planNumber = string.Empty;
    private readonly ReentryGuard layoutGuard = new("Survey plan layout", 8);
    /// <summary>
    /// The reference-control list last announced to the view; RebuildLayout compares against it to
    /// avoid raising the change needlessly.
    /// </summary>
    private IReadOnlyList<string> shownReferenceControls = [];
    /// <summary>
    /// Font choices keyed by role and written to settings with each role's name as the key.
    /// </summary>
    private Dictionary<PlanFontRole, string> fonts = [];
    [ObservableProperty] private string selectedReferencePoint = string.Empty;
    /// <summary>
    /// When true, ToSettings stores a null text height and ignores Drafting's value.
    /// </summary>
    [ObservableProperty] private bool automaticTextHeight = true;
    [ObservableProperty] private string customTextHeight = "1.2";
    [ObservableProperty] private bool alignNorthArrow = true;
    [ObservableProperty] private string masterFont = string.Empty;
    [ObservableProperty] private PlanTextCase textCase = PlanTextCase.Uppercase;
    [ObservableProperty] private string outerBorder = string.Empty;
    [ObservableProperty] private string innerBorder = string.Empty;
    private Dictionary<PlanFontRole, PlanTextStyle> roleStyles = [];
    // Settings, Survey: "Add leaders to crowded labels automatically".
    [ObservableProperty] private bool autoQleaderCrowdedLabels = DalveDex.Infrastructure.UserSettings.Load(DalveDex.Infrastructure.AppPaths.CreateDefault().Settings).AutoQleaderCrowdedLabels;
    /// <summary>
    /// Refreshed after every layout, because RebuildLayout calls UpdateLabelConflicts.
    /// </summary>
    public string LabelConflicts { get; private set; } = string.Empty;
    /// <summary>
    /// The inset size and position strings go through ParseHeight, and ToSettings uses 150, 110, 0
    /// and 0 when that returns null.
    /// </summary>
    [ObservableProperty] private string insetWidth = "150";
    [ObservableProperty] private string insetHeight = "110";
    [ObservableProperty] private string insetX = "0";
    [ObservableProperty] private string insetY = "0";
    [ObservableProperty] private string insetScale = "Automatic";
    /// <summary>
    /// Parsed with a 3 mm fallback, so a blank or invalid gap is saved as 3.
    /// </summary>
    [ObservableProperty] private string coordinateLeaderGap = "3";
    [ObservableProperty] private string referenceControl = string.Empty;
    private string appliedReferenceControl = string.Empty;
    public bool ReferenceFollowsTable { get; private set; } = true;
    public bool ShowCoordinateCallouts { get; private set; } = true;
    public string ReferenceCoordinatePoint { get; private set; } = string.Empty;
    public ObservableCollection<ControlMapSuggestion> ControlMapPositions { get; } = [];
    public string ControlMapPositionsNote { get; private set; } = string.Empty;
    [ObservableProperty] private SheetTemplateChoice selectedSheetTemplate = SheetTemplateChoice.BuiltIn;
    [ObservableProperty] private string registration = string.Empty;
    [ObservableProperty] private string projectName = string.Empty;
    [ObservableProperty] private string purpose = string.Empty;
    [ObservableProperty] private string drawnBy = string.Empty;
    [ObservableProperty] private string surveyedBy = string.Empty;
    [ObservableProperty] private string firmRegistration = string.Empty;
    [ObservableProperty] private string projectNumber = string.Empty;

    /// <summary>
    /// Cleared whenever hand-placed positions are rescaled to a new page.
    /// </summary>
    public CommandHistory EditHistory { get; } = new(100);
    public bool LinkScaleBar { get; private set; } = true;
    public string ScaleBarStyleName { get; private set; } = string.Empty;
}

public sealed partial class SurveyPlanViewModel : ObservableObject
{
    /// <summary>
    /// The offered paper names followed by the custom entry, in that order.
    /// </summary>
    public static IReadOnlyList<string> PaperNames { get; } =
        [.. PaperSize.Offered.Select(static p => p.Name), CustomPaperName];
    public static IReadOnlyList<PageOrientation> Orientations { get; } =
        [PageOrientation.Portrait, PageOrientation.Landscape, PageOrientation.Automatic];

    /// <summary>
    /// "Automatic" first, then each standard denominator written as a ratio; a denominator of 500
    /// becomes "1:500".
    /// </summary>
    public static IReadOnlyList<string> ScaleChoices { get; } =
        ["Automatic", .. PlanScale.StandardDenominators.Select(static d => "1:" + d.ToString(CultureInfo.InvariantCulture))];

    /// <summary>
    /// Needs at least one point, because the first point becomes the default reference point.
    /// </summary>
    public SurveyPlanViewModel(IReadOnlyList<SurveyPoint> points, PrecisionPolicy precision, string coordinateSystem,
        ControlNetwork? control = null)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(precision);
        if (points.Count == 0)
        {
            throw new ArgumentException("A plan needs at least one surveyed point.", nameof(points));
        }

        this.points = points;
        this.precision = precision;
        this.coordinateSystem = coordinateSystem;
        // Without a control network an empty control content is used, so later code never checks
        // control for null.
        this.control = control is null
            ? PlanControlContent.Empty
            : PlanControlContent.Create(control, points, precision);
        // Assigning the backing fields directly skips the generated change notifications, so no
        // rebuild handlers run before the first full build below.
        selectedTemplate = SurveyPlanTemplate.BuiltIn[0];
        selectedPaperName = selectedTemplate.PaperSizeName;
        selectedOrientation = selectedTemplate.Orientation;
        selectedReferencePoint = points[0].Id;
        // Calls the steps directly, bypassing both the guard and the suspend flag.
        RebuildSurvey();
        RebuildLayout();
        RebuildTitleBlock();
    }

    // The standard generator uses exactly the same built-in templates as the
    // dynamic preview, so the two cannot drift apart.
    public static IReadOnlyList<SurveyPlanTemplate> Templates => SurveyPlanTemplate.BuiltIn;

    public PlanSurveyContent? SurveyContent { get; private set; }

    public PlanLayout? Layout { get; private set; }

    public TitleBlockContent? TitleBlock { get; private set; }

    // The whole document - sheet 1 is the survey plan, any later sheets are the
    // control plan. The preview and the exports page through this with SheetIndex.
    public PlanDocument? Document { get; private set; }

    // The control, separated from the point schedule so a later page can repeat it.
    public PlanControlContent Control => control;

    /// <summary>
    /// Reports one sheet before any document has been built.
    /// </summary>
    public int SheetCount => Document?.SheetCount ?? 1;

    public bool HasSeveralSheets => SheetCount > 1;

    /// <summary>
    /// SheetIndex counts from zero, so the text adds one.
    /// </summary>
    public string SheetPosition => string.Format(CultureInfo.CurrentCulture, "Sheet {0} of {1}",
        SheetIndex + 1, SheetCount);

    public string ScaleExplanation => Layout?.Scale.Explanation ?? string.Empty;

    public string SheetSummary
    {
        get
        {
            if (Layout is null)
                return string.Empty;
            var paper = Layout.Paper;
            // Width and height are rounded to whole millimetres, so a 420.4 mm wide page prints as
            // 420.
            return string.Format(CultureInfo.CurrentCulture, "{0} {1} — {2:F0} × {3:F0} mm at {4}",
                paper.Name, Layout.Orientation.ToString().ToLowerInvariant(), Layout.Page.Width, Layout.Page.Height,
                Layout.Scale.Scale);
        }
    }

    // A warning the user cannot miss: a plan that clips its own survey is not
    // a legal record of it.
    public string Warning => Layout is null || Layout.FitsWithoutClipping
        ? TemplateFitProblem.Length > 0 ? TemplateFitProblem : ControlMapOverlap
        : "The survey does not fit the drawing area at this scale and would be clipped. Choose a larger sheet or a smaller scale.";

    public bool HasWarning => Warning.Length > 0;

    /// <summary>
    /// Clamped to the last sheet; with one sheet this stays at index 0.
    /// </summary>
    public void NextSheet() => SheetIndex = Math.Min(SheetIndex + 1, SheetCount - 1);

    public void PreviousSheet() => SheetIndex = Math.Max(SheetIndex - 1, 0);

    /// <summary>
    /// Layout-only entry point, gated by its own guard.
    /// </summary>
    private void RebuildLayoutIfActive()
    {
        using var scope = layoutGuard.Enter();
        if (scope is null) return;
        RebuildLayoutIfActiveCore();
    }

    private void RebuildLayoutIfActiveCore()
    {
        if (suspendRebuild)
        {
            return;
        }

        // Reuses the current SurveyContent, so changes to points, template or features are not
        // picked up on this path.
        RebuildLayout();
        RebuildTitleBlock();
    }

    /// <summary>
    /// Uses the effective template and precision and appends a snapshot of Features.
    /// </summary>
    private void RebuildSurvey()
    {
        // Features are appended when the content is built so projecting them is
        // a property of the content, not something the views can get wrong.
        SurveyContent = PlanSurveyContent.Create(points, EffectiveTemplate, precision)
            .WithFeatures([.. Features]);
        OnPropertyChanged(nameof(SurveyContent));
    }

    private void RebuildLayout()
    {
        // Nothing is laid out until survey content exists.
        var survey = SurveyContent;
        if (survey is null)
        {
            return;
        }

        var scale = ParseScale(SelectedScale);

        // The layout the current placement implies.
        PlanLayout Compose() => PlanLayoutEngine.Build(
            EffectiveTemplate,
            survey.Extent,
            survey.Coordinates.Count,
            survey.Legs.Count,
            scale,
            SheetPaper(),
            SheetOrientation(),
            control.Schedule.Count,
            Features.Count > 0 ? survey.DrawingExtent : null,
            Drafting);

        // Compose captures the parsed scale and survey, so both layouts built here use the same
        // inputs.
        Layout = Compose();

        // When the page size changed since the last layout, every hand-placed position is remapped onto
        // the new page proportionally, and the layout is composed once more against the moved positions.
        if (lastSheetPage is { } was && (Math.Abs(was.Width - Layout.Page.Width) > 0.05
            || Math.Abs(was.Height - Layout.Page.Height) > 0.05)
            && RescaleHandPlacedObjects(Layout.Page.Width / was.Width, Layout.Page.Height / was.Height))
        {
            // Only reached when at least one hand-placed offset was actually moved.
            Layout = Compose();
        }

        // Recorded after any recompose, so the next comparison is against the page actually shown.
        lastSheetPage = Layout.Page;

        // Label conflicts and template fit are checked against the final layout before the
        // notifications below go out.
        UpdateLabelConflicts();
        CheckTemplateFit();

        OnPropertyChanged(nameof(Layout));
        OnPropertyChanged(nameof(ScaleExplanation));
        OnPropertyChanged(nameof(SheetSummary));
        OnPropertyChanged(nameof(Warning));
        OnPropertyChanged(nameof(HasWarning));
        OnPropertyChanged(nameof(ControlMapOverlap));
        OnPropertyChanged(nameof(HighlightRegions));
        // The combo is rebuilt from this list, so it is only announced when its
        // contents actually change.
        var shown = ReferenceControls;
        // Compared item by item with ordinal string comparison, so a list with the same contents
        // but a new instance raises no change.
        if (!shown.SequenceEqual(shownReferenceControls, StringComparer.Ordinal))
        {
            shownReferenceControls = shown;
            OnPropertyChanged(nameof(ReferenceControls));
        }
    }

    // Keeps what the operator placed proportionally where it was, on a page whose rulebook positions just
    // moved.
    private bool RescaleHandPlacedObjects(double across, double down)
    {
        // A zero-sized previous page gives an infinite ratio, and such ratios are refused here.
        if (!double.IsFinite(across) || !double.IsFinite(down) || across <= 0 || down <= 0)
        {
            return false;
        }

        // When every offset is zero, nothing was placed by hand, and returning false also skips
        // the second compose.
        if (TitleBlockX == 0 && TitleBlockY == 0 && ScaleBarX == 0 && ScaleBarY == 0
            && LegTableX == 0 && LegTableY == 0 && ReferenceX == 0 && ReferenceY == 0)
        {
            return false;
        }

        // Going from a 210 × 297 mm page to 297 × 210 mm scales x by about 1.414 and y by about
        // 0.707, so a title block at x = 100 moves to 141.43.
        TitleBlockX = Math.Round(TitleBlockX * across, 2);
        TitleBlockY = Math.Round(TitleBlockY * down, 2);
        ScaleBarX = Math.Round(ScaleBarX * across, 2);
        ScaleBarY = Math.Round(ScaleBarY * down, 2);
        LegTableX = Math.Round(LegTableX * across, 2);
        LegTableY = Math.Round(LegTableY * down, 2);
        ReferenceX = Math.Round(ReferenceX * across, 2);
        ReferenceY = Math.Round(ReferenceY * down, 2);

        // Undo restores positions against the page size that was current when they were saved, so carrying
        // this history across would undo onto the wrong sheet.
        EditHistory.Clear();
        NotifyLayoutEdited();
        // True tells RebuildLayout to compose again against the moved positions.
        return true;
    }

    /// <summary>
    /// Needs both survey content and a layout; otherwise the title block and document keep their
    /// previous values.
    /// </summary>
    private void RebuildTitleBlock()
    {
        var survey = SurveyContent;
        var layout = Layout;
        if (survey is null || layout is null)
        {
            return;
        }

        TitleBlock = BuildTitleBlock(survey, layout);
        OnPropertyChanged(nameof(TitleBlock));
        // The document is rebuilt each time the title block is, so it always uses the newest
        // block.
        RebuildDocument();
    }

    private void RebuildDocument()
    {
        var survey = SurveyContent;
        var layout = Layout;
        var titleBlock = TitleBlock;
        if (survey is null || layout is null || titleBlock is null)
        {
            return;
        }

        // A key plan is passed only in control plan mode; otherwise the document is
        // built without one.
        Document = PlanDocument.Build(layout, survey, titleBlock, control,
            PlanMode == SurveyPlanMode.Control ? EffectiveKeyPlan : null);
        // Raised right after the build, before the sheet index is clamped.
        OnPropertyChanged(nameof(ControlPlanNote));

        // Pulls the current sheet back when the document shrinks; viewing sheet index 2 when only
        // two sheets remain moves to index 1.
        if (SheetIndex >= Document.SheetCount)
        {
            SheetIndex = Document.SheetCount - 1;
        }

        OnPropertyChanged(nameof(Document));
        OnPropertyChanged(nameof(SheetCount));
        OnPropertyChanged(nameof(HasSeveralSheets));
        OnPropertyChanged(nameof(SheetPosition));
    }

    /// <summary>
    /// Stamped with the current time, so each rebuild gives a fresh date.
    /// </summary>
    private TitleBlockContent BuildTitleBlock(PlanSurveyContent survey, PlanLayout layout)
    {
        // The client, falling back to the owner when no client is given.
        var client = string.IsNullOrWhiteSpace(Client) ? Owner : Client;
        // Create gets the client, or the owner when the client is blank, while the "Client" key
        // below is set to the raw Client value, blank or not.
        var block = TitleBlockContent.Create(client, Location, PrintedLocalGovernment,
            PrintedState, Surveyor, PlanNumber, CoordinateSystem,
            survey.AreaText, layout.Scale.Scale, DateTimeOffset.Now);
        // Extra title-block fields set by key; each key must match a name the sheet template uses.
        block.Set("Owner", Owner);
        block.Set("Street", Street);
        block.Set("SurveyFirm", SurveyFirm);
        block.Set("Origin", OriginText);
        block.Set("Registration", Registration);
        block.Set("ProjectName", ProjectName);
        block.Set("Client", Client);
        block.Set("Town", Town);
        block.Set("Purpose", Purpose);
        block.Set("DrawnBy", DrawnBy);
        block.Set("SurveyedBy", SurveyedBy);
        block.Set("FirmRegistration", FirmRegistration);
        block.Set("ProjectNumber", ProjectNumber);
        return block;
    }
}
