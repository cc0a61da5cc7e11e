using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.CRS;
using DalveDex.Core.Precision;
using DalveDex.Layout;
using DalveDex.Layout.Rendering;
using DalveDex.Layout.Templates;
using DalveDex.Survey;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// Everything the plan window's workflow toolbar exposes.
/// </summary>
public sealed partial class SurveyPlanViewModel : ObservableObject
{
    /// <summary>The colour scheme the plan is drawn in.</summary>
    [ObservableProperty]
    private PlanAppearance appearance;

    private readonly IReadOnlyList<SurveyPoint> points;
    private readonly PrecisionPolicy precision;
    private readonly PlanControlContent control;
    private bool suspendRebuild;

    /// <summary>The Blue/Normal pair, in display order.</summary>
    public static IReadOnlyList<PlanAppearance> Appearances => PlanAppearances.All;

    /// <summary>Whether the plan is drawn in the blue appearance rather than the white one.</summary>
    public bool IsBlueAppearance
    {
        // Any appearance other than Blue reads as false, and setting false always picks Normal.
        get => Appearance == PlanAppearance.Blue;
        set => Appearance = value ? PlanAppearance.Blue : PlanAppearance.Normal;
    }

    [ObservableProperty]
    private SurveyPlanTemplate selectedTemplate;

    /// <summary>The paper name that stands for a custom size.</summary>
    public const string CustomPaperName = "Custom";

    [ObservableProperty]
    private string selectedPaperName;

    /// <summary><see cref="SurveyPlanViewModel.CustomPaperName"/> uses the millimetre fields below.</summary>
    public bool IsCustomPaper => SelectedPaperName == CustomPaperName;

    [ObservableProperty]
    private PageOrientation selectedOrientation;

    [ObservableProperty]
    private string coordinateSystem;

    /// <summary>
    /// Shown when the survey content does not fit within the selected
    /// template at the chosen scale.
    /// </summary>
    public const string TemplateDoesNotFit =
        "The current survey content does not fit within the selected template at this scale.";

    public const string TemplateFitOptions =
        "Change the scale, change the template, move the control map, change the paper orientation, " +
        "or edit the template's drawing region.";

    [ObservableProperty]
    private int sheetIndex;

    private PageRect? lastSheetPage;

    [ObservableProperty]
    private double offsetX;

    [ObservableProperty]
    private double offsetY;

    [ObservableProperty]
    private bool useMasterFont;

    [ObservableProperty]
    private bool masterBold;

    [ObservableProperty]
    private bool masterItalic;

    [ObservableProperty]
    private SurveyPlanMode planMode;

    [ObservableProperty]
    private ControlInsetPosition insetPosition;

    [ObservableProperty]
    private ControlInsetSize insetSize;

    /// <summary>Set when a saved plan supplied the plan mode.</summary>
    private bool planModeRestored;

    [ObservableProperty]
    private KeyPlanFrameShape keyPlanFrameShape;

    [ObservableProperty]
    private double controlMapX;

    [ObservableProperty]
    private double controlMapY;

    private SurveyPlanMode? preservedPlanMode;

    [ObservableProperty]
    private CoordinateTieStyle coordinateTieStyle;

    private bool loadingAreas;

    private IReadOnlyList<SheetTemplateChoice> sheetTemplates;

    public const string CustomTiePreset = "Custom";

    private PlanEditMode editMode;

    /// <summary>
    /// The selected template as actually drawn: in the chosen appearance
    /// (normal in <see cref="SurveyPlanMode.Control"/>), with the
    /// toolbar's toggles and north arrow style applied.
    /// </summary>
    public SurveyPlanTemplate EffectiveTemplate
    {
        get
        {
            // A control plan always draws normal (black), whatever Appearance holds.
            var appearance = PlanMode == SurveyPlanMode.Control
                ? PlanAppearance.Normal : Appearance;
            // The toolbar's arrow style wins, then the sheet template's. Null from both means the
            // selected template's own style is used.
            var arrow = NorthArrowStyles.OverrideName(NorthArrowStyle)
                ?? NorthArrowStyles.OverrideName(SheetTemplate?.NorthArrowStyle);

            // Only the charting arrow keeps the template's side labels.
            var charting = arrow is null or "Charting";
            return PlanAppearances.Apply(SelectedTemplate, appearance) with
            {
                ShowPointLabels = ShowPointLabels,
                AnnotateLegs = ShowDimensions,
                // The tie shows only when both the toggle and the template allow it.
                ShowCoordinateTie = ShowCoordinateTie && SelectedTemplate.ShowCoordinateTie,
                ShowFeatures = ShowFeatures,
                NorthArrow = ShowNorthArrow
                    ? SelectedTemplate.NorthArrow
                    : NorthArrowPlacement.None,
                NorthArrowStyle = arrow ?? SelectedTemplate.NorthArrowStyle,
                NorthArrowLeftLabel = charting ? SelectedTemplate.NorthArrowLeftLabel : string.Empty,
                NorthArrowRightLabel = charting ? SelectedTemplate.NorthArrowRightLabel : string.Empty,
                // With the area hidden, any header or footer line containing the {Area} placeholder is
                // dropped whole rather than left partly blank.
                HeaderFooterLines = ShowArea
                    ? SelectedTemplate.HeaderFooterLines
                    : [.. SelectedTemplate.HeaderFooterLines.Where(line =>
                        !line.Contains("{Area}", StringComparison.Ordinal))],
            };
        }
    }

    /// <summary>
    /// The coordinate system's name in capitals: the registry's name when it
    /// knows the system, the typed text otherwise, and blank when none is set.
    /// </summary>
    public string OriginText
    {
        get
        {
            var crs = CrsRegistry.Default.Find(CoordinateSystem);
            // Text equal to "Not set", in any case and ignoring surrounding spaces, is treated as
            // blank.
            return crs is not null ? crs.Name.ToUpperInvariant()
                : !string.IsNullOrWhiteSpace(CoordinateSystem) && !CoordinateSystem.Trim()
                    .Equals("Not set", StringComparison.OrdinalIgnoreCase)
                    ? CoordinateSystem.Trim().ToUpperInvariant()
                : string.Empty;
        }
    }

    /// <summary>
    /// The closest of the drawing's edges to a page point, so click-to-add
    /// can snap rather than demand pinpoint precision at the vertex.
    /// </summary>
    public int? EdgeNear(PagePoint page, double toleranceMillimetres = 4)
    {
        var layout = Layout;
        if (layout is null || points.Count < 2)
        {
            return null;
        }

        // Three or more points form a closed ring, so the last edge runs from the final point back
        // to point 0. Two points give only the single edge 0→1.
        var edges = points.Count >= 3 ? points.Count : 1;
        int? best = null;
        // The tolerance is the first bar to beat, so a click farther than 4 mm from every edge
        // returns null. Because the test is <=, an exact tie goes to the later edge.
        var bestDistance = toleranceMillimetres;
        for (var i = 0; i < edges; i++)
        {
            var a = layout.Projection.ToPage(points[i].Position);
            var b = layout.Projection.ToPage(points[(i + 1) % points.Count].Position);
            var distance = DistanceToSegment(page, a, b);
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return best;
    }

    /// <summary>Builds a road along one of the parcel's edges and adds it to the plan.</summary>
    public PlanFeature AddRoadAlongEdge(
        int edgeIndex,
        double widthMetres,
        RoadStatus status,
        string name,
        double extendMetres)
    {
        var feature = BuildRoadAlongEdge(edgeIndex, widthMetres, status, name, extendMetres);
        AddFeature(feature);
        return feature;
    }

    /// <summary>The surveyed points' positions, in order.</summary>
    public IReadOnlyList<DalveDex.Geometry.Coordinate> ParcelCoordinates =>
        [.. points.Select(p => p.Position)];

    /// <summary>Builds a road along one of the parcel's edges without adding it.</summary>
    public PlanFeature BuildRoadAlongEdge(
        int edgeIndex,
        double widthMetres,
        RoadStatus status,
        string name,
        double extendMetres)
    {
        // The positions are copied into a new list so the road is built from the points as they
        // stand now.
        IReadOnlyList<DalveDex.Geometry.Coordinate> parcel = [.. points.Select(p => p.Position)];
        return PlanFeature.RoadAlongEdge(parcel, edgeIndex, widthMetres, status, name, extendMetres, PointIds);
    }

    private static double DistanceToSegment(PagePoint p, PagePoint a, PagePoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        // t is the click projected onto the segment and clamped to 0..1, so the distance is
        // measured to the nearest end when the click lies beyond it. With a=(0,0) and b=(10,0),
        // p=(5,3) gives t=0.5 and distance 3. p=(15,4) gives t=1 and distance √(25+16)≈6.4. A
        // zero-length segment gives t=0, the distance to a.
        var t = lengthSquared > 0
            ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1)
            : 0;
        return double.Hypot(p.X - (a.X + t * dx), p.Y - (a.Y + t * dy));
    }

    public void AddFeature(PlanFeature feature)
    {
        ArgumentNullException.ThrowIfNull(feature);
        Features.Add(feature);
        RebuildAll();
    }

    public void ReplaceFeature(PlanFeature old, PlanFeature replacement)
    {
        // A feature not in the list is ignored and causes no rebuild.
        var index = Features.IndexOf(old);
        if (index < 0)
        {
            return;
        }

        Features[index] = replacement;
        RebuildAll();
    }

    public void RemoveFeature(PlanFeature feature)
    {
        // A rebuild happens only when something was actually removed.
        if (Features.Remove(feature))
        {
            RebuildAll();
        }
    }

    /// <summary>
    /// Loads every plan editor field from one project record. Suppresses
    /// per-property rebuilds and rebuilds once at the end, so reopening a
    /// saved plan does not lay it out a dozen times over.
    /// </summary>
    public void Apply(DalveDex.Data.Project.PlanSettings s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // Property setters below would each trigger a rebuild. It stays suppressed until the
        // single RebuildAll at the end.
        suspendRebuild = true;
        // The template goes first so that ApplyTemplateDefaults runs before the saved values below
        // overwrite its defaults. An unknown template name keeps the current one.
        if (Templates.FirstOrDefault(t => t.Name == s.Template) is { } t)
        {
            SelectedTemplate = t;
            ApplyTemplateDefaults(t);
        }

        if (!string.IsNullOrWhiteSpace(s.Paper))
        {
            SelectedPaperName = s.Paper;
        }

        CustomWidth = s.CustomWidthMillimetres.ToString(CultureInfo.InvariantCulture);
        CustomHeight = s.CustomHeightMillimetres.ToString(CultureInfo.InvariantCulture);
        if (Enum.TryParse<PageOrientation>(s.Orientation, out var orientation))
        {
            SelectedOrientation = orientation;
        }

        // A blank saved scale means the scale is chosen automatically.
        SelectedScale = string.IsNullOrWhiteSpace(s.Scale) ? "Automatic" : s.Scale;
        Owner = s.Owner;
        if (!string.IsNullOrWhiteSpace(s.ProjectName))
        {
            ProjectName = s.ProjectName;
        }
        Client = s.Client;
        Town = s.Town;
        Street = s.Street;
        Location = s.Location;
        LoadAreas(s.State, s.LocalGovernment);
        Surveyor = s.Surveyor;
        SurveyFirm = s.SurveyFirm;
        PlanNumber = s.PlanNumber;
        OffsetX = s.OffsetXMillimetres;
        OffsetY = s.OffsetYMillimetres;
        // A reference point that is not among the current point IDs is ignored, keeping the
        // current selection.
        if (PointIds.Contains(s.ReferencePoint))
        {
            SelectedReferencePoint = s.ReferencePoint;
        }

        // A missing text height means automatic. A saved height also fills the custom field.
        AutomaticTextHeight = s.TextHeight is null;
        if (s.TextHeight is { } height)
        {
            CustomTextHeight = height.ToString(CultureInfo.InvariantCulture);
        }

        AlignNorthArrow = s.AlignNorthArrow;
        CoordinateLeaderGap = s.CoordinateLeaderGapMillimetres.ToString(CultureInfo.InvariantCulture);
        CoordinateTieStyle = Enum.TryParse<CoordinateTieStyle>(s.CoordinateTieStyle, out var tieStyle)
            ? tieStyle : default;

        // The plan is blue when the saved appearance is missing or unreadable.
        Appearance = Enum.TryParse<PlanAppearance>(s.PlanAppearance, out var saved) ? saved : PlanAppearance.Blue;
        if (Enum.TryParse<SurveyPlanMode>(s.PlanMode, out var mode))
        {
            PlanMode = mode;
            planModeRestored = true;
            // Setting PlanMode can leave it different from the saved mode. When a saved
            // Control does not take, it is kept in preservedPlanMode so it is not lost.
            if (mode == SurveyPlanMode.Control && PlanMode != mode)
            {
                preservedPlanMode = mode;
            }
        }
        // A saved TopLeft inset is never restored, and neither is Band paired with a Large
        // inset size. Both fall back to Bottom, as does text that does not parse.
        InsetPosition = Enum.TryParse<ControlInsetPosition>(s.InsetPosition, out var inset)
            && inset != ControlInsetPosition.TopLeft
            && (inset != ControlInsetPosition.Band || s.InsetSize != "Large")
            ? inset : ControlInsetPosition.Bottom;
        KeyPlanFrameShape = Enum.TryParse<KeyPlanFrameShape>(s.ControlMapFrame, out var shape)
            ? shape : KeyPlanFrameShape.Rectangle;
        Registration = s.Registration;
        Purpose = s.Purpose;
        DrawnBy = s.DrawnBy;
        SurveyedBy = s.SurveyedBy;
        FirmRegistration = s.FirmRegistration;
        ProjectNumber = s.ProjectNumber;
        SelectSheetTemplate(s.SheetTemplateId);
        NorthArrowStyle = NorthArrowStyles.OverrideName(s.NorthArrowStyle)
            ?? "Use default";
        ControlMapX = s.ControlMapXMillimetres;
        ControlMapY = s.ControlMapYMillimetres;
        // Undo history is cleared so edits made before loading cannot be undone into this plan.
        EditHistory.Clear();
        // Non-finite saved offsets such as NaN or infinity are reset to 0 so layout arithmetic
        // stays finite.
        TitleBlockX = double.IsFinite(s.TitleBlockXMillimetres) ? s.TitleBlockXMillimetres : 0;
        TitleBlockY = double.IsFinite(s.TitleBlockYMillimetres) ? s.TitleBlockYMillimetres : 0;
        ScaleBarX = double.IsFinite(s.ScaleBarXMillimetres) ? s.ScaleBarXMillimetres : 0;
        ScaleBarY = double.IsFinite(s.ScaleBarYMillimetres) ? s.ScaleBarYMillimetres : 0;
        LinkScaleBar = s.TitleBlockLinksScaleBar;
        ScaleBarStyleName = s.ScaleBarStyle ?? string.Empty;
        // Zero or a negative count is stored as 0. Any other count passes through
        // ScaleBars.ClampSegments.
        ScaleBarSegmentCount = s.ScaleBarSegments <= 0
            ? 0 : ScaleBars.ClampSegments(s.ScaleBarSegments);
        LegDisplay = Enum.TryParse<PlanLegDisplay>(s.LegDisplay, out var display)
            ? display : PlanLegDisplay.Labels;
        ShowCoordinateCallouts = s.ShowCoordinateCallouts;
        LegTableX = double.IsFinite(s.LegTableXMillimetres) ? s.LegTableXMillimetres : 0;
        LegTableY = double.IsFinite(s.LegTableYMillimetres) ? s.LegTableYMillimetres : 0;
        // Only positive finite heights are kept, clamped to 1–20 mm: 25 becomes 20 and 0.5 becomes
        // 1. Anything else is null.
        LegTableTextHeight = s.LegTableTextHeightMillimetres is { } legHeight
            && double.IsFinite(legHeight) && legHeight > 0
            ? Math.Clamp(legHeight, 1, 20)
            : null;
        ShowReferenceCoordinate = s.ShowReferenceCoordinate;
        ReferenceCoordinatePoint = s.ReferenceCoordinatePoint ?? string.Empty;
        ReferenceX = double.IsFinite(s.ReferenceCoordinateXMillimetres)
            ? s.ReferenceCoordinateXMillimetres : 0;
        ReferenceY = double.IsFinite(s.ReferenceCoordinateYMillimetres)
            ? s.ReferenceCoordinateYMillimetres : 0;
        ReferenceFollowsTable = s.ReferenceFollowsTable;
        NotifyLayoutEdited();
        ReferenceControl = s.ReferenceControl ?? string.Empty;
        // Text that does not parse falls back to Fit.
        InsetSize = Enum.TryParse<ControlInsetSize>(s.InsetSize, out var size)
            ? size : ControlInsetSize.Fit;
        InsetWidth = s.InsetWidthMillimetres.ToString(CultureInfo.InvariantCulture);
        InsetHeight = s.InsetHeightMillimetres.ToString(CultureInfo.InvariantCulture);
        InsetX = s.InsetXMillimetres.ToString(CultureInfo.InvariantCulture);
        InsetY = s.InsetYMillimetres.ToString(CultureInfo.InvariantCulture);
        InsetScale = string.IsNullOrWhiteSpace(s.InsetScale) ? "Automatic" : s.InsetScale;
        MasterFont = s.MasterFont;
        UseMasterFont = s.UseMasterFont;
        MasterBold = s.MasterBold;
        MasterItalic = s.MasterItalic;
        TextCase = Enum.TryParse<PlanTextCase>(s.TextCase, out var textCase) ? textCase : PlanTextCase.Original;
        OuterBorder = s.OuterBorderMillimetres?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        InnerBorder = s.InnerBorderMillimetres?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        roleStyles = s.RoleStyles
            .Where(kv => Enum.TryParse<PlanFontRole>(kv.Key, out _))
            .ToDictionary(kv => Enum.Parse<PlanFontRole>(kv.Key), kv => new PlanTextStyle(
                kv.Value.Contains('B', StringComparison.Ordinal) ? true : null,
                kv.Value.Contains('I', StringComparison.Ordinal) ? true : null));
        // Fonts with blank names are dropped along with unknown role keys.
        fonts = s.Fonts
            .Where(kv => Enum.TryParse<PlanFontRole>(kv.Key, out _)
                && !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(kv => Enum.Parse<PlanFontRole>(kv.Key), kv => kv.Value);

        // Saved features replace the current list entirely. Unknown kinds load as roads.
        Features.Clear();
        foreach (var feature in s.Features)
        {
            Features.Add(new PlanFeature(
                Enum.TryParse<PlanFeatureKind>(feature.Kind, out var kind) ? kind : PlanFeatureKind.Road,
                feature.Name,
                [.. feature.Points
                    .Where(p => p.Length >= 2)
                    .Select(p => new DalveDex.Geometry.Coordinate(p[0], p[1]))],
                feature.WidthMetres)
            {
                Status = Enum.TryParse<RoadStatus>(feature.Status, out var status)
                    ? status : RoadStatus.Existing,
                Placement = Enum.TryParse<RoadPlacement>(feature.Placement, out var placement)
                    ? placement : RoadPlacement.Centreline,
                Side = feature.Side >= 0 ? 1 : -1,
                OffsetMetres = feature.OffsetMetres,
                ExtendStartMetres = feature.ExtendStartMetres,
                ExtendEndMetres = feature.ExtendEndMetres,
                EdgeFrom = feature.EdgeFrom,
                EdgeTo = feature.EdgeTo,
                LineWidthMillimetres = feature.LineWidthMillimetres,
                Colour = feature.Colour,
                DashMillimetres = feature.DashMillimetres,
                GapMillimetres = feature.GapMillimetres,
                LabelPosition = feature.LabelPosition,
            });
        }

        // The flag is cleared before RebuildAll, or that final rebuild would be suppressed too.
        suspendRebuild = false;
        RebuildAll();
    }
}
