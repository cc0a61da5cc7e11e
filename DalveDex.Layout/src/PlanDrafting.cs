using System.Globalization;
using DalveDex.Geometry;
using DalveDex.Layout.Templates;

namespace DalveDex.Layout;

/// <summary>The drafting settings of a plan — text, fonts, sheet, key plan, inset and offsets.</summary>
public sealed record PlanDrafting
{
    /// <summary>
    /// The default text height, in ground metres, at a scale of 1:500; other
    /// scales scale it proportionally.
    /// </summary>
    public const double TextHeightAt500 = 1.2;

    /// <summary>
    /// The height the plan's text is set at at <paramref name="denominator"/> —
    /// the design default rebased onto that factor: <c>TextHeightAt500</c> times
    /// the factor over 500. At 500 it is <c>TextHeightAt500</c> itself.
    /// </summary>
    public static double AutomaticTextHeightMetres(double denominator) =>
        TextHeightAt500 * denominator / 500d;

    /// <summary>
    /// The text height in ground metres at <paramref name="scale"/> — the set
    /// height, or the automatic one when none is set.
    /// </summary>
    public double TextHeightMetresAt(PlanScale scale) =>
        TextHeightMetres ?? AutomaticTextHeightMetres(scale.Denominator);

    /// <summary>The text height at <paramref name="scale"/>, converted to page millimetres.</summary>
    public double TextHeightMillimetresAt(PlanScale scale) =>
        scale.GroundToPage(TextHeightMetresAt(scale));

    /// <summary>
    /// The offset and reference fields start at 0, so a plan built without them sits at the page
    /// origin and uses point index 0.
    /// </summary>
    private double offsetXMillimetres;
    private double offsetYMillimetres;
    private int referencePointIndex;
    private bool alignNorthArrowWithReference;
    /// <summary>
    /// The fields for AutoQleaderCrowdedLabels, TitleBlockLinksScaleBar, ShowCoordinateCallouts and
    /// CoordinateLeaderGapMillimetres get non-zero defaults here; changing any of them changes
    /// every plan built without setting the matching property.
    /// </summary>
    private bool autoQleaderCrowdedLabels = true;
    /// <summary>
    /// The leader gap defaults to DefaultCoordinateLeaderGap, 3 mm, and not to zero.
    /// </summary>
    private double coordinateLeaderGap = DefaultCoordinateLeaderGap;
    private CoordinateTieStyle tieStyle;
    private string? masterFont;
    private bool useMasterFont;
    private bool masterBold;
    private bool masterItalic;
    private PlanTextCase textCase;
    /// <summary>
    /// RoleStyles and Fonts start as empty dictionaries, not null, so lookups on a plan built
    /// without them find nothing instead of throwing.
    /// </summary>
    private IReadOnlyDictionary<PlanFontRole, PlanTextStyle> roleStyles =
        new Dictionary<PlanFontRole, PlanTextStyle>();
    /// <summary>
    /// A null border width stands for the built-in default, so it must stay distinct from a set
    /// width of 0.
    /// </summary>
    private double? outerBorderMillimetres;
    private double? innerBorderMillimetres;
    /// <summary>
    /// PlanMode starts at the enum's default value; ShowKeyPlan is derived from it on each read, so
    /// the key plan shows only in control mode.
    /// </summary>
    private SurveyPlanMode planMode;
    private ControlInsetPosition insetPosition;
    /// <summary>
    /// SheetTemplate has no default and stays null unless an initializer sets it, although its type
    /// is non-nullable; readers of SheetTemplate get null on such a plan.
    /// </summary>
    private SheetTemplate sheetTemplate = null!;
    private KeyPlanFrameShape keyPlanFrameShape;
    private double keyPlanOffsetXMillimetres;
    private double keyPlanOffsetYMillimetres;
    private double titleBlockOffsetXMillimetres;
    private double titleBlockOffsetYMillimetres;
    private bool titleBlockLinksScaleBar = true;
    private double scaleBarOffsetXMillimetres;
    private double scaleBarOffsetYMillimetres;
    private string? scaleBarStyleName;
    /// <summary>
    /// ScaleBarSegments starts at 0 when not set.
    /// </summary>
    private int scaleBarSegments;
    /// <summary>
    /// The key plan's extent, shortest leg and scale stay null until set, so code reading them has
    /// to handle the null case.
    /// </summary>
    private BoundingBox? keyPlanExtent;
    private double? keyPlanShortestLegMetres;
    private PlanScale? keyPlanScale;
    private ControlInsetSize insetSize;
    /// <summary>
    /// The inset defaults to 150 by 110 mm; its position fields start at 0.
    /// </summary>
    private double insetWidthMillimetres = 150d;
    private double insetHeightMillimetres = 110d;
    private double insetXMillimetres;
    private double insetYMillimetres;
    private PlanLegDisplay legDisplay;
    private bool showCoordinateCallouts = true;
    private IReadOnlyDictionary<PlanFontRole, string> fonts =
        new Dictionary<PlanFontRole, string>();

    /// <summary>The plan's horizontal offset, in millimetres.</summary>
    public double OffsetXMillimetres { get => offsetXMillimetres; init => offsetXMillimetres = value; }
    /// <summary>The plan's vertical offset, in millimetres.</summary>
    public double OffsetYMillimetres { get => offsetYMillimetres; init => offsetYMillimetres = value; }

    /// <summary>The index of the reference point; 0 by default.</summary>
    public int ReferencePointIndex { get => referencePointIndex; init => referencePointIndex = value; }

    /// <summary>The plan's text height in ground metres; null derives it from the scale.</summary>
    public double? TextHeightMetres { get; init; }

    /// <summary>Whether the north arrow is aligned with the reference; false by default.</summary>
    public bool AlignNorthArrowWithReference { get => alignNorthArrowWithReference; init => alignNorthArrowWithReference = value; }

    /// <summary>Whether crowded labels are automatically given leaders; true by default.</summary>
    public bool AutoQleaderCrowdedLabels { get => autoQleaderCrowdedLabels; init => autoQleaderCrowdedLabels = value; }

    /// <summary>
    /// The gap of a coordinate label's leader, in millimetres;
    /// <see cref="DefaultCoordinateLeaderGap"/> by default.
    /// </summary>
    public double CoordinateLeaderGapMillimetres { get => coordinateLeaderGap; init => coordinateLeaderGap = value; }

    /// <summary>How a coordinate label is tied to its point.</summary>
    public CoordinateTieStyle CoordinateTieStyle { get => tieStyle; init => tieStyle = value; }

    /// <summary>The default leader gap, in millimetres.</summary>
    public const double DefaultCoordinateLeaderGap = 3d;

    /// <summary>The document's master font; used for every role when <see cref="UseMasterFont"/> is on.</summary>
    public string? MasterFont { get => masterFont; init => masterFont = value; }

    /// <summary>Whether the master font overrides every plan layer's; false keeps each one's own.</summary>
    public bool UseMasterFont { get => useMasterFont; init => useMasterFont = value; }

    /// <summary>Whether the master font is set bold; false by default.</summary>
    public bool MasterBold { get => masterBold; init => masterBold = value; }

    /// <summary>Whether the master font is set italic; false by default.</summary>
    public bool MasterItalic { get => masterItalic; init => masterItalic = value; }

    /// <summary>How a label's text is cased on the plan.</summary>
    public PlanTextCase TextCase { get => textCase; init => textCase = value; }

    /// <summary>The text style set for each font role.</summary>
    public IReadOnlyDictionary<PlanFontRole, PlanTextStyle> RoleStyles { get => roleStyles; init => roleStyles = value; }

    /// <summary>Returns <paramref name="text"/> in the plan's text case; null becomes empty.</summary>
    public string Case(string? text)
    {
        // Null and "" both skip casing: null comes back as "", and "" comes back as itself, so
        // callers never get null and text[0] below is never read on an empty string.
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        // Casing follows the current culture, so the same label can case differently on machines
        // with other culture settings; an unknown or default TextCase leaves the text as given.
        return TextCase switch
        {
            PlanTextCase.Uppercase => text.ToUpper(CultureInfo.CurrentCulture),
            PlanTextCase.Lowercase => text.ToLower(CultureInfo.CurrentCulture),
            PlanTextCase.SentenceCase =>
                char.ToUpper(text[0], CultureInfo.CurrentCulture) +
                text[1..].ToLower(CultureInfo.CurrentCulture),
            _ => text,
        };
    }

    /// <summary>Width of the printed border's outer line; null uses the built-in default.</summary>
    public double? OuterBorderMillimetres { get => outerBorderMillimetres; init => outerBorderMillimetres = value; }
    /// <summary>Width of the printed border's inner line; null uses the built-in default.</summary>
    public double? InnerBorderMillimetres { get => innerBorderMillimetres; init => innerBorderMillimetres = value; }

    /// <summary>The kind of survey plan this sheet carries.</summary>
    public SurveyPlanMode PlanMode { get => planMode; init => planMode = value; }

    /// <summary>Whether this sheet shows the key plan; true in control mode.</summary>
    public bool ShowKeyPlan => PlanMode == SurveyPlanMode.Control;

    /// <summary>Which corner the control inset sits in.</summary>
    public ControlInsetPosition InsetPosition { get => insetPosition; init => insetPosition = value; }

    /// <summary>The sheet template the plan is drawn on.</summary>
    public SheetTemplate SheetTemplate { get => sheetTemplate; init => sheetTemplate = value; }

    /// <summary>The shape of the key plan's frame.</summary>
    public KeyPlanFrameShape KeyPlanFrameShape { get => keyPlanFrameShape; init => keyPlanFrameShape = value; }

    /// <summary>The key plan's horizontal offset, in millimetres.</summary>
    public double KeyPlanOffsetXMillimetres { get => keyPlanOffsetXMillimetres; init => keyPlanOffsetXMillimetres = value; }

    /// <summary>The key plan's vertical offset, in millimetres.</summary>
    public double KeyPlanOffsetYMillimetres { get => keyPlanOffsetYMillimetres; init => keyPlanOffsetYMillimetres = value; }

    /// <summary>The title block's horizontal offset, in millimetres.</summary>
    public double TitleBlockOffsetXMillimetres { get => titleBlockOffsetXMillimetres; init => titleBlockOffsetXMillimetres = value; }

    /// <summary>The title block's vertical offset, in millimetres.</summary>
    public double TitleBlockOffsetYMillimetres { get => titleBlockOffsetYMillimetres; init => titleBlockOffsetYMillimetres = value; }

    /// <summary>Whether the title block is linked to the scale bar; true by default.</summary>
    public bool TitleBlockLinksScaleBar { get => titleBlockLinksScaleBar; init => titleBlockLinksScaleBar = value; }

    /// <summary>The scale bar's horizontal offset, in millimetres.</summary>
    public double ScaleBarOffsetXMillimetres { get => scaleBarOffsetXMillimetres; init => scaleBarOffsetXMillimetres = value; }

    /// <summary>The scale bar's vertical offset, in millimetres.</summary>
    public double ScaleBarOffsetYMillimetres { get => scaleBarOffsetYMillimetres; init => scaleBarOffsetYMillimetres = value; }

    /// <summary>The scale bar's style name.</summary>
    public string? ScaleBarStyleName { get => scaleBarStyleName; init => scaleBarStyleName = value; }

    /// <summary>The number of scale bar segments.</summary>
    public int ScaleBarSegments { get => scaleBarSegments; init => scaleBarSegments = value; }

    /// <summary>The extent the key plan frames; null when not set.</summary>
    public BoundingBox? KeyPlanExtent { get => keyPlanExtent; init => keyPlanExtent = value; }

    /// <summary>The shortest leg, in metres, the key plan is sized against; null when not set.</summary>
    public double? KeyPlanShortestLegMetres { get => keyPlanShortestLegMetres; init => keyPlanShortestLegMetres = value; }

    /// <summary>The key plan's scale; null when not set.</summary>
    public PlanScale? KeyPlanScale { get => keyPlanScale; init => keyPlanScale = value; }

    /// <summary>The size of the control inset.</summary>
    public ControlInsetSize InsetSize { get => insetSize; init => insetSize = value; }

    /// <summary>The control inset's width, in millimetres; 150 by default.</summary>
    public double InsetWidthMillimetres { get => insetWidthMillimetres; init => insetWidthMillimetres = value; }

    /// <summary>The control inset's height, in millimetres; 110 by default.</summary>
    public double InsetHeightMillimetres { get => insetHeightMillimetres; init => insetHeightMillimetres = value; }

    /// <summary>The control inset's horizontal position, in millimetres.</summary>
    public double InsetXMillimetres { get => insetXMillimetres; init => insetXMillimetres = value; }

    /// <summary>The control inset's vertical position, in millimetres.</summary>
    public double InsetYMillimetres { get => insetYMillimetres; init => insetYMillimetres = value; }

    /// <summary>How each leg is labelled on the plan.</summary>
    public PlanLegDisplay LegDisplay { get => legDisplay; init => legDisplay = value; }

    /// <summary>Whether coordinate callouts are shown; true by default.</summary>
    public bool ShowCoordinateCallouts { get => showCoordinateCallouts; init => showCoordinateCallouts = value; }

    /// <summary>The legs table's horizontal offset, in millimetres.</summary>
    public double LegTableOffsetXMillimetres { get; init; }

    /// <summary>Where that legs table sits vertically.</summary>
    public double LegTableOffsetYMillimetres { get; init; }

    /// <summary>How tall to set the legs table's letters, in millimetres; null keeps the default.</summary>
    public double? LegTableTextHeightMillimetres { get; init; }

    /// <summary>Whether the reference coordinate callout appears on the sheet.</summary>
    public bool ShowReferenceCoordinate { get; init; }

    /// <summary>The control point the callout is anchored to.</summary>
    public int ReferenceCoordinatePointIndex { get; init; }

    /// <summary>Its horizontal offset from that point, in sheet millimetres.</summary>
    public double ReferenceCoordinateOffsetXMillimetres { get; init; }

    /// <summary>Its vertical offset from that point, in sheet millimetres.</summary>
    public double ReferenceCoordinateOffsetYMillimetres { get; init; }

    /// <summary>Whether the reference coordinate follows the legs table; true by default.</summary>
    public bool ReferenceFollowsTable { get; init; } = true;

    /// <summary>The font set for each role.</summary>
    public IReadOnlyDictionary<PlanFontRole, string> Fonts { get => fonts; init => fonts = value; }

    /// <summary>
    /// The font set for <paramref name="role"/> — the master font when
    /// <see cref="UseMasterFont"/> is on and it is set, otherwise the role's own;
    /// null when none applies.
    /// </summary>
    public string? FontFor(PlanFontRole role)
    {
        // The master font wins only when UseMasterFont is on and MasterFont holds non-whitespace
        // text; a blank master font falls through to the role's own font rather than returning
        // blank.
        if (UseMasterFont && !string.IsNullOrWhiteSpace(MasterFont))
        {
            return MasterFont;
        }

        // A missing role and a role mapped to a blank or whitespace name both yield null, so
        // callers see one "no font" case and must supply their own fallback.
        return Fonts.TryGetValue(role, out var font) && !string.IsNullOrWhiteSpace(font) ? font : null;
    }
}
