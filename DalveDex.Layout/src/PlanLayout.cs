using DalveDex.Geometry;
using DalveDex.Rendering;

namespace DalveDex.Layout;

/// <summary>
/// The page decomposition carried from the template through paper size,
/// orientation, drawing extents, the fitted scale and separated ancillary
/// areas.  Every rectangle is a <see cref="PageRect"/>.  No method
/// reads the screen or a file.
/// </summary>
public sealed record PlanLayout
{
    // ----- the inputs this layout was built from

    /// <summary>The regulatory template the sheet is drawn to.</summary>
    public required SurveyPlanTemplate Template { get; init; }

    /// <summary>The selected sheet.</summary>
    public required PaperSize Paper { get; init; }

    /// <summary>The selected sheet's reading orientation.</summary>
    public required PageOrientation Orientation { get; init; }

    // ----- the page

    /// <summary>
    /// The sheet.  The whole composition is decomposed from this rectangle alone.
    /// </summary>
    public required PageRect Page { get; init; }

    /// <summary>The outer rule line about the page.</summary>
    public required PageRect FrameOuter { get; init; }

    /// <summary>
    /// The inner rule line — <see cref="FrameOuter"/> inset by the binding
    /// margin on the left and the remaining margins elsewhere.
    /// </summary>
    public required PageRect FrameInner { get; init; }

    // ----- the decomposition of the inner rectangle

    /// <summary>
    /// What remains of <see cref="FrameInner"/> after the fixed band is set
    /// off.  The drawing is confined to this rectangle.
    /// </summary>
    public required PageRect Content { get; init; }

    /// <summary>
    /// The drawing, at the fitted scale, within <see cref="Content"/>.
    /// </summary>
    public required PageRect Drawing { get; init; }

    /// <summary>The fixed title block, always drawn.</summary>
    public required PageRect TitleBlock { get; init; }

    /// <summary>The boundary coordinate schedule, when drawn.</summary>
    public required PageRect CoordinateTable { get; init; }

    /// <summary>The boundary distance and bearing schedule, when drawn.</summary>
    public required PageRect BearingTable { get; init; }

    /// <summary>The control-survey schedule, when drawn.</summary>
    public required PageRect ControlSchedule { get; init; }

    /// <summary>The control-survey diagram, when drawn.</summary>
    public required PageRect ControlDiagram { get; init; }

    /// <summary>The north arrow, when drawn.</summary>
    public required PageRect NorthArrow { get; init; }

    /// <summary>The scale bar, when drawn.</summary>
    public required PageRect ScaleBar { get; init; }

    // ----- projection and scale

    /// <summary>
    /// The local projection the drawing is made in.
    /// </summary>
    public required PlanProjection Projection { get; init; }

    /// <summary>The selected drafting scale and its provenance.</summary>
    public required ScaleChoice Scale { get; init; }

    /// <summary>
    /// The extent of the content drawn, on the page; compared against
    /// <see cref="Drawing"/> by <see cref="FitsWithoutClipping"/>.
    /// </summary>
    public required PageRect GeometryExtent { get; init; }

    /// <summary>
    /// The header field rule above the title block on a template whose block
    /// is a header/footer pair; an empty rectangle otherwise.
    /// </summary>
    public PageRect HeaderTop { get; init; } = PageRect.Empty;

    /// <summary>The header's footer rule, likewise empty when not used.</summary>
    public PageRect HeaderBottom { get; init; } = PageRect.Empty;

    /// <summary>
    /// The tie panel above the key plan; empty when not used.
    /// </summary>
    public PageRect CoordinateTie { get; init; } = PageRect.Empty;

    /// <summary>
    /// The cadastral key-plan panel; empty when not used.
    /// </summary>
    public PageRect KeyPlan { get; init; } = PageRect.Empty;

    /// <summary>Firm's font/case/style drafting settings, or null.</summary>
    public PlanDrafting? Drafting { get; init; }

    /// <summary>Page-border line width: firm value, else template, else derived.</summary>
    public double OuterBorderWidth =>
        Drafting?.OuterBorderMillimetres
        ?? Template.FrameLineWidthMillimetres
        ?? Template.RuleWidthMillimetres * 2.4;

    /// <summary>Binding-margin border line width: firm value, else template.</summary>
    public double InnerBorderWidth =>
        Drafting?.InnerBorderMillimetres
        ?? Template.InnerFrameLineWidthMillimetres
        ?? Template.RuleWidthMillimetres;

    /// <summary>Schedule/title/property annotation text height: scale-aware when
    /// the firm has an annotation text height per scale, else the template's.</summary>
    public double AnnotationTextHeight =>
        Drafting?.TextHeightMillimetresAt(Scale.Scale) ?? Template.TextHeightMillimetres;

    /// <summary>
    /// The height the scale caption and its bar label are set at.
    /// </summary>
    public double ScaleTextHeight => AnnotationTextHeight;

    /// <summary>Firm font family for a role, or null to use the renderer default.</summary>
    public string? Font(PlanFontRole role) => Drafting?.FontFor(role);

    /// <summary>
    /// Applies firm font/style drafting to a text style: firm family overrides the
    /// role default, master bold/italic toggles apply. No drafting → unchanged.
    /// </summary>
    public TextStyle Styled(PlanFontRole role, TextStyle style)
    {
        // With no firm drafting the incoming style is returned as it is, so callers get the same
        // result whether or not they call this method.
        PlanDrafting? drafting = Drafting;
        if (drafting is null)
            return style;
        // A role with no entry leaves rule null, so the master toggles decide; the TryGetValue
        // result is not needed because a miss already yields null.
        drafting.RoleStyles.TryGetValue(role, out PlanTextStyle? rule);
        // The family is always replaced, even by null when the firm names no font for this role,
        // so a styled text then falls back to the renderer default rather than keeping the
        // incoming family.
        return style with
        {
            FontFamily = drafting.FontFor(role),
            Bold = rule?.Bold ?? (drafting.MasterBold || style.Bold),
            Italic = rule?.Italic ?? (drafting.MasterItalic || style.Italic),
        };
    }

    /// <summary>Applies firm text-case convention to displayed label text.</summary>
    public string? Cased(string? text) => Drafting?.Case(text) ?? text;

    /// <summary>
    /// True when <see cref="GeometryExtent"/> lies inside the drawing, so
    /// the content is not clipped.
    /// </summary>
    public bool FitsWithoutClipping => Drawing.Contains(GeometryExtent);
}
