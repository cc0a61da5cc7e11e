using System.Text.Json;

namespace DalveDex.Layout;

/// <summary>
/// The reusable definition of a survey plan or paper map: where its parts go and how
/// they read, but none of the project's own content.
/// </summary>
/// <remarks>
/// <para>
/// Keeping things apart is the whole point. This record describes the <em>layout</em> —
/// the paper, the title block, the tables, the north arrow, the style — so it can be
/// saved, shared between projects and revised without touching a single survey point.
/// It holds no coordinates, no beacons and no observations; the things about
/// <em>this survey</em> live in the project next to it.
/// </para>
/// <para>
/// Being a record gives value equality, so a template that has been changed is one a
/// person actually changed, and deserialising the JSON that was saved gives back a
/// template that compares equal to the one that was saved. It is immutable: the
/// built-ins below are shared, and handing one out must not let a caller edit
/// everyone's house style.
/// </para>
/// <para>
/// The built-ins describe ordinary survey plans. They are a starting point rather
/// than a claim about what any particular authority prescribes.
/// </para>
/// </remarks>
public sealed record SurveyPlanTemplate
{
    // ---- Paper --------------------------------------------------------------

    /// <summary>The name shown in the template gallery.</summary>
    public required string Name { get; init; }

    /// <summary>What the plan is for, for the gallery.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>The paper size, by name; A3 if unrecognised.</summary>
    public string PaperSizeName { get; init; } = "A3";

    /// <summary>Landscape, portrait or automatic.</summary>
    public PageOrientation Orientation { get; init; } = PageOrientation.Automatic;

    /// <summary>The outer margins, in millimetres.</summary>
    public PageMargins Margins { get; init; } = PageMargins.Default;

    /// <summary>How far the border frame sits inside the margins, in millimetres.</summary>
    public double FrameInsetMillimetres { get; init; } = 4;

    /// <summary>The clear band kept between the frame and the plan inside it, in millimetres.</summary>
    public double ContentPaddingMillimetres { get; init; } = 4;

    // ---- Title block --------------------------------------------------------

    /// <summary>Where the title block sits, or that the plan has none.</summary>
    public TitleBlockPlacement TitleBlock { get; init; } = TitleBlockPlacement.BottomStrip;

    /// <summary>The title block's width when set on the right edge, in millimetres.</summary>
    public double TitleBlockWidthMillimetres { get; init; } = 72;

    /// <summary>The title block's height when set along the bottom edge, in millimetres.</summary>
    public double TitleBlockHeightMillimetres { get; init; } = 45;

    /// <summary>The title block's rows. Values are resolved from the project.</summary>
    public IReadOnlyList<TitleBlockField> TitleBlockFields { get; init; } =
    [
        new("CLIENT", "Client"),
        new("LOCATION", "Location"),
        new("LOCAL GOVERNMENT", "LocalGovernment"),
        new("STATE", "State"),
        new("AREA", "Area"),
        new("SCALE", "Scale"),
        new("DATE", "Date"),
        new("SURVEYOR", "Surveyor"),
        new("PLAN NUMBER", "PlanNumber"),
    ];

    // ---- Tables -------------------------------------------------------------

    /// <summary>Whether the plan carries the coordinate table.</summary>
    public bool ShowCoordinateTable { get; init; } = true;

    /// <summary>Whether the plan carries the beacon-to-beacon bearing and distance table.</summary>
    public bool ShowBearingDistanceTable { get; init; } = true;

    /// <summary>The height of one table row, in millimetres.</summary>
    public double TableRowHeightMillimetres { get; init; } = 5;

    // ---- Control survey -----------------------------------------------------

    /// <summary>Whether the plan shows the control points.</summary>
    public bool ShowControlPoints { get; init; } = true;

    /// <summary>Whether the ties between control and survey points are drawn.</summary>
    public bool ShowControlConnections { get; init; } = true;

    /// <summary>Whether the plan carries the control schedule.</summary>
    public bool ShowControlSchedule { get; init; } = true;

    /// <summary>Whether the schedule lists the coordinates of the control points.</summary>
    public bool ShowControlCoordinates { get; init; } = true;

    /// <summary>Whether the control diagram appears.</summary>
    public bool ShowControlDiagram { get; init; } = true;

    /// <summary>The height of the control diagram, in millimetres.</summary>
    public double ControlDiagramHeightMillimetres { get; init; } = 55;

    /// <summary>How a control point's symbol is drawn, by name; Triangle by default.</summary>
    public string ControlSymbolStyle { get; init; } = "Triangle";

    // ---- North arrow --------------------------------------------------------

    /// <summary>Where the north arrow sits, or that the plan has none.</summary>
    public NorthArrowPlacement NorthArrow { get; init; } = NorthArrowPlacement.TopRight;

    /// <summary>The north arrow's height, in millimetres.</summary>
    public double NorthArrowHeightMillimetres { get; init; } = 22;

    /// <summary>How the north arrow is drawn, by name; Classic by default.</summary>
    public string NorthArrowStyle { get; init; } = "Classic";

    // ---- Plan content -------------------------------------------------------

    /// <summary>Scales to try, in order. An empty list means the standard ladder.</summary>
    public IReadOnlyList<int> CandidateScales { get; init; } = [];

    /// <summary>The clear space kept round the widest extent of plan content, as a fraction of its size.</summary>
    public double BreathingSpace { get; init; } = 0.08;

    /// <summary>Whether beacon labels are drawn.</summary>
    public bool ShowPointLabels { get; init; } = true;

    /// <summary>Whether each boundary line is annotated with its bearing and horizontal distance.</summary>
    public bool AnnotateLegs { get; init; } = true;

    /// <summary>Whether the scale bar is drawn.</summary>
    public bool ShowScaleBar { get; init; } = true;

    /// <summary>How bearings are written in the plan's tables and schedules.</summary>
    public BearingFormat BearingFormat { get; init; } = BearingFormat.DegreesMinutesSeconds;

    /// <summary>The unit areas are reported in.</summary>
    public AreaUnit AreaUnit { get; init; } = AreaUnit.SquareMetres;

    /// <summary>Text height, in millimetres of plotted paper.</summary>
    public double TextHeightMillimetres { get; init; } = 2.5;

    /// <summary>The main heading's height, in millimetres of plotted paper.</summary>
    public double HeadingHeightMillimetres { get; init; } = 4;

    /// <summary>The plotted width of the boundary line, in millimetres.</summary>
    public double BoundaryLineWidthMillimetres { get; init; } = 0.5;

    /// <summary>The plotted width of rules and borders, in millimetres.</summary>
    public double RuleWidthMillimetres { get; init; } = 0.25;

    // ---- The plan's own sheet -----------------------------------------------

    /// <summary>How the plan's sheet is laid out — a title block, a charting header or a compact key plan.</summary>
    public PlanComposition Composition { get; init; } = PlanComposition.TitleBlock;

    /// <summary>The centred header block lines, in drawing order.</summary>
    public IReadOnlyList<string> HeaderLines { get; init; } = [];

    /// <summary>The header-block lines placed at the foot of the plan (origin, area).</summary>
    public IReadOnlyList<string> HeaderFooterLines { get; init; } = [];

    /// <summary>Whether the centred header block ends with a rule.</summary>
    public bool UnderlineHeader { get; init; } = true;

    /// <summary>How the scale bar is drawn, by name; Plain by default.</summary>
    public string ScaleBarStyle { get; init; } = "Plain";

    /// <summary>How the plan's parcel legs are annotated, where annotation is on at all.</summary>
    public LegAnnotationStyle LegAnnotation { get; init; } = LegAnnotationStyle.Inline;

    /// <summary>The precision bearings are written to.</summary>
    public BearingResolution BearingResolution { get; init; } = BearingResolution.Seconds;

    /// <summary>How many decimals a plotted distance carries, or <see langword="null"/> for the default.</summary>
    public int? DistanceDecimals { get; init; }

    /// <summary>The unit shown after a distance.</summary>
    public string DistanceSuffix { get; init; } = " m";

    /// <summary>Decimals behind an area, or <see langword="null"/> for the default.</summary>
    public int? AreaDecimals { get; init; }

    /// <summary>The text shown after an area.</summary>
    public string AreaSuffix { get; init; } = string.Empty;

    /// <summary>How beacons are drawn, by name; Circle by default.</summary>
    public string BeaconSymbol { get; init; } = "Circle";

    /// <summary>Whether the plan carries a coordinate tie.</summary>
    public bool ShowCoordinateTie { get; init; } = true;

    /// <summary>Whether surrounding features such as roads are drawn.</summary>
    public bool ShowFeatures { get; init; } = true;

    /// <summary>The label of the north arrow's left prong.</summary>
    public string NorthArrowLeftLabel { get; init; } = string.Empty;

    /// <summary>The label of the north arrow's right prong.</summary>
    public string NorthArrowRightLabel { get; init; } = string.Empty;

    // ---- Colours ------------------------------------------------------------

    /// <summary>The frame's colour, in "#RRGGBB".</summary>
    public string FrameColour { get; init; } = "#111111";

    /// <summary>The parcel boundary's colour.</summary>
    public string BoundaryColour { get; init; } = "#111111";

    /// <summary>The text's colour.</summary>
    public string TextColour { get; init; } = "#111111";

    /// <summary>The dimensions, coordinates and arrows' colour.</summary>
    public string DimensionColour { get; init; } = "#111111";

    /// <summary>The colour of surrounding features such as roads.</summary>
    public string FeatureColour { get; init; } = "#111111";

    /// <summary>The area figure's colour.</summary>
    public string AreaColour { get; init; } = "#111111";

    /// <summary>The outer border's width in millimetres, or <see langword="null"/> for hairline.</summary>
    public double? FrameLineWidthMillimetres { get; init; }

    /// <summary>The inner border's width in millimetres, or <see langword="null"/> for hairline.</summary>
    public double? InnerFrameLineWidthMillimetres { get; init; }

    /// <summary>
    /// A charting plan on legal paper: centred heading, north arrow at top centre,
    /// checkered scale bar, no title block or tables, drawn in blue and red.
    /// </summary>
    public static SurveyPlanTemplate NigerianChartingPlan { get; } = new()
    {
        Name = "Nigerian Survey Plan (Charting)",
        Description = "Charting plan: north arrow, centred heading (owner, street, LGA, state, scale), scale bar, origin (from the project CRS) and area, with the parcel, split bearings, distances, beacons, surrounding roads and a coordinate tie. Everything is generated from the project; colours and wording are template settings.",

        Composition = PlanComposition.ChartingHeader,
        PaperSizeName = "Legal",
        Orientation = PageOrientation.Portrait,

        Margins = new PageMargins(12, 18, 12, 18),
        FrameInsetMillimetres = 0,
        ContentPaddingMillimetres = 6,

        TitleBlock = TitleBlockPlacement.None,
        TitleBlockFields = [],

        ShowCoordinateTable = false,
        ShowBearingDistanceTable = false,
        ShowControlSchedule = false,
        ShowControlDiagram = false,

        ShowScaleBar = true,
        ScaleBarStyle = "Checkered",

        NorthArrow = NorthArrowPlacement.TopCentre,
        NorthArrowStyle = "Charting",
        NorthArrowHeightMillimetres = 14,
        NorthArrowLeftLabel = "U",
        NorthArrowRightLabel = "N",

        HeaderLines =
        [
            "PLAN SHEWING PROPERTY",
            "{?Owner}SAID TO BELONG TO",
            "{Owner}",
            "{Street}",
            "{Location}",
            "{LocalGovernment}",
            "{State}",
            "SCALE :- {Scale}",
        ],
        HeaderFooterLines =
        [
            "ORIGIN :- {Origin}",
            "AREA :  {Area}",
        ],
        UnderlineHeader = true,

        LegAnnotation = LegAnnotationStyle.SplitBearing,
        BearingResolution = BearingResolution.Minutes,
        DistanceDecimals = 2,
        DistanceSuffix = "m",
        AreaDecimals = 3,
        AreaSuffix = "SQ. MTS.",

        BeaconSymbol = "SquareDot",
        ShowCoordinateTie = true,
        ShowPointLabels = true,

        TextHeightMillimetres = 2.6,
        HeadingHeightMillimetres = 3.6,
        BoundaryLineWidthMillimetres = 0.35,
        RuleWidthMillimetres = 0.25,
        FrameLineWidthMillimetres = 0.7,
        BreathingSpace = 0.18,

        // Every colour is a template setting, not code, so a scheme's own colours
        // are a copy of this template away.
        FrameColour = "#1414E6",
        BoundaryColour = "#E00000",
        TextColour = "#1414E6",
        DimensionColour = "#1414E6",
        FeatureColour = "#1414E6",
        AreaColour = "#E00000",
    };

    /// <summary>
    /// An ordinary boundary plan with a title block and coordinate schedule. The
    /// field labels are plain descriptions of what is recorded — they are not
    /// quoted from, and do not claim to reproduce, any authority's form.
    /// </summary>
    public static SurveyPlanTemplate NigerianBoundaryPlan { get; } = new()
    {
        Name = "Nigerian Boundary Plan",
        Description = "A boundary plan with a right-hand title block and coordinate schedule. Field labels follow common Nigerian practice and are template-editable; they are not a reproduction of any authority's prescribed form.",
        PaperSizeName = "A3",
        Orientation = PageOrientation.Automatic,
        TitleBlock = TitleBlockPlacement.RightColumn,
        ShowCoordinateTable = true,
        ShowBearingDistanceTable = true,
    };

    /// <summary>
    /// The control survey's own plan: the control figure, its schedule and the
    /// ties into the survey. Field labels are conventional and template-editable;
    /// they are not a reproduction of any one authority's prescribed form.
    /// </summary>
    public static SurveyPlanTemplate ControlPlan { get; } = new()
    {
        Name = "Control Plan",
        Description = "The control figure, its schedule and the ties into the survey, with a control diagram. Field labels are conventional and template-editable; they are not a reproduction of any authority's prescribed form.",
        PaperSizeName = "A3",
        Orientation = PageOrientation.Automatic,
        ShowCoordinateTable = false,
        ShowBearingDistanceTable = false,
        ShowControlPoints = true,
        ShowControlConnections = true,
        ShowControlSchedule = true,
        ShowControlCoordinates = true,
        ShowControlDiagram = true,
    };

    /// <summary>
    /// A plain boundary plan: the parcel, its dimensions and a compact title block,
    /// with no schedules.
    /// </summary>
    public static SurveyPlanTemplate SimpleBoundaryPlan { get; } = new()
    {
        Name = "Boundary Plan",
        Description = "The parcel, its dimensions and a compact title block, with no schedules.",
        PaperSizeName = "A4",
        Orientation = PageOrientation.Automatic,
        ShowCoordinateTable = false,
        ShowBearingDistanceTable = false,
        ShowControlSchedule = false,
        ShowControlDiagram = false,
        TitleBlock = TitleBlockPlacement.BottomStrip,
        TitleBlockFields =
        [
            new("CLIENT", "Client"),
            new("LOCATION", "Location"),
            new("AREA", "Area"),
            new("SCALE", "Scale"),
            new("DATE", "Date"),
            new("SURVEYOR", "Surveyor"),
        ],
    };

    /// <summary>
    /// A key plan of the control survey, based on the charting plan: a compact
    /// header, no coordinate tie or surrounding features, and its own ladder of scales.
    /// </summary>
    public static SurveyPlanTemplate ControlSurveySheet { get; } = NigerianChartingPlan with
    {
        Name = "Control Survey / Key Plan",
        Description = "Known control, the traverse between them and the tie into the parcel, at the control survey's own scale.",
        Composition = PlanComposition.KeyPlanSheet,
        PaperSizeName = "A4",
        Orientation = PageOrientation.Portrait,
        HeaderLines =
        [
            "CONTROL SURVEY",
            "{?Owner}PROPERTY SAID TO BELONG TO {Owner}",
            "{?PlanNumber}PLAN NO. {PlanNumber}",
        ],
        HeaderFooterLines = ["ORIGIN :- {Origin}"],
        ShowCoordinateTie = false,
        ShowFeatures = false,
        CandidateScales = [500, 1000, 2000, 2500, 5000, 10000, 20000, 25000, 50000, 100000],
    };

    /// <summary>The templates offered in the gallery.</summary>
    public static IReadOnlyList<SurveyPlanTemplate> BuiltIn { get; } =
    [
        NigerianChartingPlan,
        NigerianBoundaryPlan,
        ControlPlan,
        SimpleBoundaryPlan,
    ];

    /// <inheritdoc />
    public bool Equals(SurveyPlanTemplate? other)
    {
        // With this method defined, the record's generated == and Equals(object) route here
        // instead of using the compiler's memberwise comparison.
        if (other is null)
        {
            return false;
        }

        // This shortcut matters most for the built-ins, which are shared instances. Comparing a
        // built-in with itself skips the long chain of comparisons below.
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Lists are compared item by item, so a template read back from JSON, which holds new list
        // instances, still equals the one that was saved. Every property must appear here. A
        // property left out would let two templates that differ in it compare equal, and a
        // "changed" check would miss the edit. Doubles are compared with ==, so 0.0 and -0.0 count
        // as the same margin or width.
        return Name == other.Name
            && Description == other.Description
            && PaperSizeName == other.PaperSizeName
            && Orientation == other.Orientation
            && Margins == other.Margins
            && FrameInsetMillimetres == other.FrameInsetMillimetres
            && ContentPaddingMillimetres == other.ContentPaddingMillimetres
            && TitleBlock == other.TitleBlock
            && TitleBlockWidthMillimetres == other.TitleBlockWidthMillimetres
            && TitleBlockHeightMillimetres == other.TitleBlockHeightMillimetres
            && TitleBlockFields.SequenceEqual(other.TitleBlockFields)
            && ShowCoordinateTable == other.ShowCoordinateTable
            && ShowBearingDistanceTable == other.ShowBearingDistanceTable
            && ShowControlPoints == other.ShowControlPoints
            && ShowControlConnections == other.ShowControlConnections
            && ShowControlSchedule == other.ShowControlSchedule
            && ShowControlCoordinates == other.ShowControlCoordinates
            && ShowControlDiagram == other.ShowControlDiagram
            && ControlDiagramHeightMillimetres == other.ControlDiagramHeightMillimetres
            && ControlSymbolStyle == other.ControlSymbolStyle
            && TableRowHeightMillimetres == other.TableRowHeightMillimetres
            && NorthArrow == other.NorthArrow
            && NorthArrowHeightMillimetres == other.NorthArrowHeightMillimetres
            && NorthArrowStyle == other.NorthArrowStyle
            && CandidateScales.SequenceEqual(other.CandidateScales)
            && BreathingSpace == other.BreathingSpace
            && ShowPointLabels == other.ShowPointLabels
            && AnnotateLegs == other.AnnotateLegs
            && ShowScaleBar == other.ShowScaleBar
            && BearingFormat == other.BearingFormat
            && AreaUnit == other.AreaUnit
            && TextHeightMillimetres == other.TextHeightMillimetres
            && HeadingHeightMillimetres == other.HeadingHeightMillimetres
            && BoundaryLineWidthMillimetres == other.BoundaryLineWidthMillimetres
            && RuleWidthMillimetres == other.RuleWidthMillimetres
            && Composition == other.Composition
            && HeaderLines.SequenceEqual(other.HeaderLines)
            && HeaderFooterLines.SequenceEqual(other.HeaderFooterLines)
            && UnderlineHeader == other.UnderlineHeader
            && ScaleBarStyle == other.ScaleBarStyle
            && LegAnnotation == other.LegAnnotation
            && BearingResolution == other.BearingResolution
            && DistanceDecimals == other.DistanceDecimals
            && DistanceSuffix == other.DistanceSuffix
            && AreaDecimals == other.AreaDecimals
            && AreaSuffix == other.AreaSuffix
            && BeaconSymbol == other.BeaconSymbol
            && ShowCoordinateTie == other.ShowCoordinateTie
            && ShowFeatures == other.ShowFeatures
            && NorthArrowLeftLabel == other.NorthArrowLeftLabel
            && NorthArrowRightLabel == other.NorthArrowRightLabel
            && FrameColour == other.FrameColour
            && BoundaryColour == other.BoundaryColour
            && TextColour == other.TextColour
            && DimensionColour == other.DimensionColour
            && FeatureColour == other.FeatureColour
            && AreaColour == other.AreaColour
            && FrameLineWidthMillimetres == other.FrameLineWidthMillimetres
            && InnerFrameLineWidthMillimetres == other.InnerFrameLineWidthMillimetres;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // A record's generated hash code hashes every collection's object identity.
        // Two templates holding the same fields should agree, so the hash covers
        // the identifying value types and the counts rather than the references.
        var hash = new HashCode();
        // Every value hashed here must also be compared in Equals, and must be equal whenever
        // Equals returns true. Otherwise two equal templates could land in different hash buckets.
        // Doubles are left out on purpose: 0.0 and -0.0 are equal under == but hash differently.
        hash.Add(Name);
        hash.Add(PaperSizeName);
        hash.Add(Orientation);
        hash.Add(TitleBlock);
        // Only the count is hashed, never the list reference. Equal sequences always have equal
        // counts, so the hash agrees with SequenceEqual in Equals. For example, the charting plan
        // gives 0 here and the default template gives 9.
        hash.Add(TitleBlockFields.Count);
        // An empty list, meaning the standard ladder, hashes as 0. The control survey sheet's ten
        // scales hash as 10.
        hash.Add(CandidateScales.Count);
        hash.Add(ShowControlSchedule);
        hash.Add(ControlSymbolStyle);
        hash.Add(BearingFormat);
        hash.Add(AreaUnit);
        hash.Add(Composition);
        // HeaderFooterLines is not hashed. Leaving a field out only makes collisions more likely;
        // it never breaks the rule that equal templates hash equally.
        hash.Add(HeaderLines.Count);
        // Differences in the fields left out, such as colours or text heights, produce the same
        // hash. Equals still tells such templates apart, so dictionary and set lookups stay
        // correct.
        return hash.ToHashCode();
    }

    /// <summary>The paper size this template names, or A3 where the name is unrecognised.</summary>
    public PaperSize ResolvePaperSize()
    {
        // The fallback matches the A3 default of PaperSizeName. A misspelt or unknown name still
        // gives a printable sheet rather than a null size.
        return PaperSize.FromName(PaperSizeName) ?? PaperSize.A3;
    }

    /// <summary>Serialises the template to its portable JSON form.</summary>
    public string ToJson()
    {
        // The same options must be used here and in FromJson, or the round trip could stop giving
        // back an equal template.
        return JsonSerializer.Serialize(this, TemplateJson.Options);
    }

    /// <summary>Reads a template back from the JSON <see cref="ToJson"/> wrote.</summary>
    /// <exception cref="JsonException">Thrown when the text is not a valid template.</exception>
    public static SurveyPlanTemplate FromJson(string json)
    {
        // Null input throws ArgumentNullException, and empty or blank input throws
        // ArgumentException. Either way the serializer is never reached, so callers see an
        // argument error rather than a JsonException for missing text.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // The JSON literal null deserialises to a null template, and this turns it into a
        // JsonException. Callers therefore never receive null. System.Text.Json also rejects a
        // document that omits the required Name.
        return JsonSerializer.Deserialize<SurveyPlanTemplate>(json, TemplateJson.Options)
            ?? throw new JsonException("The template file is empty.");
    }
}
