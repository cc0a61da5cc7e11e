/*
 * Draws survey plan sheets onto an IDrawingSurface, converting page millimetres to screen pixels
 * through a PageTransform. Render builds a PlanDocument and draws its first sheet. RenderSheet
 * sets the thread-static text and area colours for one sheet and restores them afterwards.
 * RenderSheetInk then sends continuation sheets down their own short path, and draws the full
 * composition for the rest. The full composition draws page furniture, then features, the survey,
 * the template overlay, the north arrow, the tables, the key plan, the control diagram and the
 * title block, each in a named layer. Inside DrawSurvey one LabelPlacer is shared, and regions
 * must be reserved in it before labels are placed, so the drawing order decides which labels avoid
 * which marks.
 */
using DalveDex.CAD;
using DalveDex.Core.Styling;
using DalveDex.Geometry;
using DalveDex.Layout.Templates;
using DalveDex.Rendering;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Layout.Rendering;

/// <summary>
/// Draws a published survey plan: the title block, the north arrow, the scale bar, and
/// the surveyed boundary to that scale — with every label kept clear of the geometry it
/// describes and off every other label.
/// </summary>
public static class PlanRenderer
{
    /// <summary>
    /// Fallback text colour whenever no sheet ink is set. Paper fills the page and masks fixed
    /// regions, and FaintRule draws the page edge, ties, title-block field labels and continuation
    /// notes.
    /// </summary>
    private static readonly RgbaColor DefaultInk = RgbaColor.Parse("#111111");
    private static readonly RgbaColor Paper = RgbaColor.Parse("#FFFFFF");
    private static readonly RgbaColor FaintRule = RgbaColor.Parse("#7A7A7A");

    // The active colours for the sheet being drawn. They are saved and restored in `RenderSheet`,
    // so a sheet drawn inside another can't leak a colour.
    [ThreadStatic]
    private static RgbaColor? sheetInk;
    /// <summary>
    /// Area ink is held apart from text ink so that the title block's Area field and the template's
    /// area mark can take their own colour; null falls back to Ink.
    /// </summary>
    [ThreadStatic]
    private static RgbaColor? sheetAreaInk;
    /// <summary>
    /// Outside a RenderSheet call both fields are null, so Ink and AreaInk both resolve to
    /// DefaultInk.
    /// </summary>
    private static RgbaColor Ink => sheetInk ?? DefaultInk;
    private static RgbaColor AreaInk => sheetAreaInk ?? Ink;

    /// <summary>
    /// Builds the whole document but draws only its first sheet; callers that need continuation
    /// sheets must call RenderSheet for each entry of document.Sheets. Only layout is checked here,
    /// because PlanDocument.Build consumes it; surface and transform are checked in RenderSheet.
    /// </summary>
    public static void Render(IDrawingSurface surface, PlanLayout layout, PlanSurveyContent survey, TitleBlockContent titleBlock, PageTransform transform, bool drawPageEdge = false, PlanControlContent? control = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var document = PlanDocument.Build(layout, survey, titleBlock, control);
        // Sheet zero is the full composition; later sheets carry schedule continuations.
        RenderSheet(surface, document, document.Sheets[0], transform, drawPageEdge);
    }

    /// <summary>One sheet of a (possibly continued) plan — the full composition for page one, the page
    /// furniture plus the continued table slice for the rest.</summary>
    public static void RenderSheet(IDrawingSurface surface, PlanDocument document, PlanSheet sheet, PageTransform transform, bool drawPageEdge = false)
    {
        // Checks every argument before any thread-static colour is changed, so a failed call
        // leaves the colours as they were.
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(transform);
        // A plan-only layout (control plan or key-plan sheet) draws in black with a red area mark;
        // an ordinary plan uses the template's text and area colours. The previous colours are
        // restored in a finally so a nested render can't leak its colour into the outer one.
        var savedInk = sheetInk;
        var savedAreaInk = sheetAreaInk;
        // Drafting may be null; then the PlanMode comparison is false and only the key-plan
        // composition makes the sheet plan-only.
        var planOnly = sheet.Layout.Drafting?.PlanMode == SurveyPlanMode.Control || sheet.Layout.Template.Composition == PlanComposition.KeyPlanSheet;
        // Colour returns the template's colour when one is set, and otherwise its second argument.
        // Here that means the template text colour or DefaultInk for an ordinary plan.
        sheetInk = planOnly ? RgbaColor.Parse("#111111") : ChartingRenderer.Colour(sheet.Layout.Template.TextColour, DefaultInk);
        // The area colour prefers the template's AreaColour. Without one, a plan-only sheet gets
        // red and an ordinary sheet reuses its text ink. For example, an ordinary plan with a blue
        // text colour and no area colour draws its area in blue.
        sheetAreaInk = ChartingRenderer.Colour(sheet.Layout.Template.AreaColour, planOnly ? RgbaColor.Parse("#E00000") : sheetInk.Value);
        try
        {
            // Every drawing helper reads Ink and AreaInk, so they see this sheet's colours until
            // the finally block restores the saved ones.
            RenderSheetInk(surface, document, sheet, transform, drawPageEdge);
        }
        finally
        {
            sheetInk = savedInk;
            sheetAreaInk = savedAreaInk;
        }
    }

    private static void RenderSheetInk(IDrawingSurface surface, PlanDocument document, PlanSheet sheet, PageTransform transform, bool drawPageEdge)
    {
        // Continuation sheets draw only the frame, a table slice, the title block and the sheet
        // number, so they take a separate path and return.
        if (sheet.Kind == PlanSheetKind.ScheduleContinuation)
        { RenderContinuationSheet(surface, document, sheet, transform, drawPageEdge); return; }

        var layout = sheet.Layout;
        var survey = document.Survey;
        var titleBlock = document.TitleBlock;
        var control = document.Control;
        var template = layout.Template;
        var ruleMillimetres = template.RuleWidthMillimetres;
        // With deferTemplate set, a sheet template that masks or sits behind the fixed regions is
        // held back. DrawTemplateOverlay draws it after the survey, so its masks paint over survey
        // lines crossing those regions.
        DrawSheetFurniture(surface, layout, transform, drawPageEdge, titleBlock, deferTemplate: true);

        // A key-plan sheet: a small thumbnail of where this area sits, with no survey.
        if (template.Composition == PlanComposition.KeyPlanSheet)
        {
            // A null Drafting or SheetTemplate counts as DrawHeading being true, so the heading is
            // drawn unless a template turns it off.
            using (surface.BeginLayer("TITLE_BLOCK"))
                if (layout.Drafting?.SheetTemplate?.DrawHeading ?? true) ChartingRenderer.DrawHeader(surface, layout, survey, titleBlock, transform);
            var keyPlan = document.KeyPlan;
            if (keyPlan is not null)
            {
                // No frame here, because the key plan is the whole sheet; the inset key plan
                // further down is drawn with a frame.
                using (surface.BeginLayer("CONTROL")) KeyPlanRenderer.Draw(surface, transform, layout, layout.KeyPlan, keyPlan, drawFrame: false);
            }
            // The overlay is still drawn on a key-plan sheet. The return then skips the survey,
            // the tables and the title block.
            DrawTemplateOverlay(surface, layout, transform, titleBlock);
            return;
        }

        // Features are drawn before the boundary, so the boundary and beacons sit on top of them.
        if (template.ShowFeatures && survey.Features.Count > 0)
        { using var _ = surface.BeginLayer("FEATURES"); ChartingRenderer.DrawFeatures(surface, layout, survey, titleBlock, transform); }
        // The coordinate tie exists only in the ChartingHeader composition.
        if (template.ShowCoordinateTie && template.Composition == PlanComposition.ChartingHeader)
        { using var _ = surface.BeginLayer("ANNOTATIONS"); ChartingRenderer.DrawCoordinateTie(surface, layout, survey, transform); }
        // The survey is drawn before the template overlay so that masking can cover it; everything
        // drawn after the overlay stays visible.
        DrawSurvey(surface, layout, survey, transform, control);
        DrawTemplateOverlay(surface, layout, transform, titleBlock);
        // The north arrow comes after the overlay, so a masking template never hides it.
        if (layout.NorthArrow.IsUsable)
        {
            // The north sign per the template's NorthArrowStyle chooser, in the template's text colour.
            using var _ = surface.BeginLayer("NORTH_ARROW");
            var ink = ChartingRenderer.Colour(template.TextColour, Ink);
            // This box comes from the same PlanAnnotationLayout.NorthArrow call that DrawSurvey
            // reserves in its label placer, so station labels avoid the area where the arrow is
            // actually drawn.
            var northArrowBox = PlanAnnotationLayout.NorthArrow(layout, survey);
            // The stroke width is passed as 1.5 times the template rule width.
            NorthArrowStyles.Resolve(template.NorthArrowStyle).Draw(surface, transform, northArrowBox, ink, ruleMillimetres * 1.5);
            // DrawNorthArrowLabels reads layout.NorthArrow, so a copy of the layout carrying the
            // computed box is passed in place of the raw layout region.
            DrawNorthArrowLabels(surface, layout with { NorthArrow = northArrowBox }, transform, ink);
        }
        // The built-in coordinate schedule is drawn only in the ChartingHeader composition.
        if (layout.CoordinateTable.IsUsable && template.Composition == PlanComposition.ChartingHeader)
        { using var _ = surface.BeginLayer("TABLES"); ChartingRenderer.DrawCoordinateSchedule(surface, layout, survey, layout.CoordinateTable, transform); }
        // The header region belongs to the sheet's title block, not its annotation set.
        if (layout.HeaderTop.IsUsable || layout.HeaderBottom.IsUsable)
        {
            using var _t = surface.BeginLayer("TITLE_BLOCK");
            // The same DrawHeading rule as on key-plan sheets: the heading is skipped only when a
            // sheet template sets it to false.
            if (layout.Drafting?.SheetTemplate?.DrawHeading ?? true) ChartingRenderer.DrawHeader(surface, layout, survey, titleBlock, transform);
        }
        if (layout.ScaleBar.IsUsable)
        {
            // The plan's scale bar per the selected style — Checkered, or one of the named
            // ScaleBarStyles (Alternating, Boxed, Minimal); any other name keeps the single bar.
            using var _s = surface.BeginLayer("SCALE");
            // A style named in Drafting takes precedence over the template's scale-bar style.
            var style = layout.Drafting?.ScaleBarStyleName ?? template.ScaleBarStyle;
            // Only the three names listed go to ScaleBars.Draw, compared exactly against
            // ScaleBars.Info's resolved name. The segment count is 0 when Drafting is absent.
            if (string.Equals(style, "Checkered", StringComparison.OrdinalIgnoreCase)) ChartingRenderer.DrawCheckeredScaleBar(surface, layout, transform);
            else if (ScaleBars.Info(style).Name is "Alternating" or "Boxed" or "Minimal") ScaleBars.Draw(surface, layout, transform, ScaleBars.Info(style).Name, layout.Drafting?.ScaleBarSegments ?? 0);
            else DrawScaleBar(surface, layout, transform);
        }

        // Each schedule table the document assigned to this sheet, in the quadrant it reserved.
        { using var _t = surface.BeginLayer("TABLES"); foreach (var schedule in document.Schedules)
        {
            // Each schedule kind maps to its own region. A schedule whose region is unusable is
            // skipped, and DrawTable cuts its rows to what the region holds.
            var region = PlanDocument.RegionFor(layout, schedule.Kind);
            // Always starts at row 0 here; rows that do not fit are left to continuation sheets,
            // and DrawTable notes where they continue.
            if (region.IsUsable) DrawTable(surface, transform, layout, region, schedule, schedule.Rows, 0, document);
        } }

        // The leg table behind annotate-legs / split-bearing.
        var legTable = LegTableLayout.Compute(layout, survey);
        if (legTable is not null) { using var _l = surface.BeginLayer("TABLES"); DrawLegTable(surface, transform, layout, legTable); }
        if (layout.KeyPlan.IsUsable)
        {
            var keyPlan = document.KeyPlan;
            // The inset key plan is drawn only when the layout reserves a usable region and the
            // document actually has a key plan.
            if (keyPlan is not null) { using var _k = surface.BeginLayer("CONTROL"); KeyPlanRenderer.Draw(surface, transform, layout, layout.KeyPlan, keyPlan, drawFrame: true); }
        }
        // In ChartingHeader mode there's no separate control diagram panel.
        if (layout.ControlDiagram.IsUsable && control.HasControl && template.Composition != PlanComposition.ChartingHeader)
        { using var _ = surface.BeginLayer("ANNOTATIONS"); DrawControlDiagram(surface, transform, layout, survey, control); }
        // The title block is drawn last, so nothing drawn earlier in this method can cover it.
        if (layout.TitleBlock.IsUsable)
        { using var _t = surface.BeginLayer("TITLE_BLOCK"); DrawTitleBlock(surface, transform, layout, survey, titleBlock); }
    }

    /// <summary>The sheet template drawn over the survey when it masks or sits behind its fixed regions.</summary>
    private static void DrawTemplateOverlay(IDrawingSurface surface, PlanLayout layout, PageTransform transform, TitleBlockContent titleBlock)
    {
        // Covers the case where the template was deferred by DrawSheetFurniture. Together, the two
        // conditions draw a sheet template exactly once on a full sheet.
        var sheetTemplate = layout.Drafting?.SheetTemplate;
        // Templates without masking or behind-drawing were already drawn with the furniture, so
        // nothing is left to do.
        if (sheetTemplate is null || !(sheetTemplate.MaskFixedRegions || sheetTemplate.DrawBehindFixedRegions)) return;
        // Masking fills each fixed region with paper, erasing any survey geometry drawn there
        // before the template's own content goes on top.
        if (sheetTemplate.MaskFixedRegions)
        {
            using var _ = surface.BeginLayer("TEMPLATE");
            foreach (var region in sheetTemplate.Regions.Where(r => r.IsFixed))
                FillRect(surface, transform, sheetTemplate.ToPage(region, layout.Page), Paper);
        }
        // The frame colour is the template's FrameColour, or the sheet ink when none is set.
        SheetTemplateRenderer.Draw(surface, transform, sheetTemplate, layout.Page, titleBlock, ChartingRenderer.Colour(layout.Template.FrameColour, Ink), AreaInk, false);
    }

    /// <summary>
    /// Paints the paper, then the optional faint page edge, then either the sheet template or the
    /// built-in double frame.
    /// </summary>
    private static void DrawSheetFurniture(IDrawingSurface surface, PlanLayout layout, PageTransform transform, bool drawPageEdge, TitleBlockContent? title = null, bool deferTemplate = false)
    {
        var ruleMillimetres = layout.Template.RuleWidthMillimetres;
        // The paper fill covers the whole page first, so everything else draws on a known
        // background.
        FillRect(surface, transform, layout.Page, Paper);
        var sheetTemplate = layout.Drafting?.SheetTemplate;
        if (sheetTemplate is not null)
        {
            if (drawPageEdge)
            {
                using var _f = surface.BeginLayer("FRAME");
                // The page edge is 0.8 times the rule width, drawn in the faint grey.
                StrokeRect(surface, transform, layout.Page, FaintRule, transform.ToPixels(ruleMillimetres * 0.8));
            }
            // A template that masks or sits behind the fixed regions is drawn later, over the survey.
            if (!deferTemplate || (!sheetTemplate.MaskFixedRegions && !sheetTemplate.DrawBehindFixedRegions))
                SheetTemplateRenderer.Draw(surface, transform, sheetTemplate, layout.Page, title ?? new TitleBlockContent(), ChartingRenderer.Colour(layout.Template.FrameColour, Ink), AreaInk, false);
            // With a sheet template, its own frame replaces the built-in FrameOuter and FrameInner
            // borders.
            return;
        }
        using var _ = surface.BeginLayer("FRAME");
        // The page-edge rule is the same here as on the template path.
        if (drawPageEdge) StrokeRect(surface, transform, layout.Page, FaintRule, transform.ToPixels(ruleMillimetres * 0.8));
        var frameColour = ChartingRenderer.Colour(layout.Template.FrameColour, Ink);
        StrokeRect(surface, transform, layout.FrameOuter, frameColour, transform.ToPixels(layout.OuterBorderWidth));
        // The inner border is drawn only when the template sets a positive inset; otherwise the
        // frame is a single line.
        if (layout.Template.FrameInsetMillimetres > 0) StrokeRect(surface, transform, layout.FrameInner, frameColour, transform.ToPixels(layout.InnerBorderWidth));
    }

    /// <summary>
    /// Draws the boundary, leg annotations, control ties, beacons, control stations and point
    /// labels in that order. Each mark that labels must avoid is reserved in the placer before the
    /// labels are placed.
    /// </summary>
    private static void DrawSurvey(IDrawingSurface surface, PlanLayout layout, PlanSurveyContent survey, PageTransform transform, PlanControlContent? control)
    {
        var template = layout.Template;
        var projection = layout.Projection;
        var lineWidth = transform.ToPixels(template.BoundaryLineWidthMillimetres);
        var textHeight = transform.ToPixels(layout.AnnotationTextHeight);

        // coordinates and screenPoints keep the order of survey.Points, which the leg loop relies
        // on when it pairs point i with point i + 1.
        var coordinates = survey.Points.Select(p => p.Position).ToList();
        var screenPoints = coordinates.Select(c => transform.ToScreen(projection.ToPage(c))).ToArray();
        // Draw in the template's boundary / text colours — `Ink` is the default.
        var boundaryInk = ChartingRenderer.Colour(template.BoundaryColour, Ink);
        var textInk = ChartingRenderer.Colour(template.TextColour, Ink);

        using (surface.BeginLayer("BOUNDARY"))
        {
            // A closed ring needs a boundary and at least three points. Two or more points without
            // a closed boundary give an open traverse, and a single point draws no line.
            if (survey.HasBoundary && screenPoints.Length >= 3)
                surface.DrawPolyline(screenPoints, new StrokeStyle(boundaryInk, lineWidth), closed: true);
            else if (screenPoints.Length >= 2)
                surface.DrawPolyline(screenPoints, new StrokeStyle(boundaryInk, lineWidth));
        }

        // The placer keeps station labels clear of the north arrow and the fixed regions — the scale
        // bar, the title block, the coordinate and bearing tables and the header bands — and of the
        // leg annotations and control stations reserved as they are drawn.
        var placer = new LabelPlacer();
        // The same north-arrow box that RenderSheetInk draws is reserved here, followed by every
        // fixed region that labels must stay off.
        placer.Reserve(PlanAnnotationLayout.NorthArrow(layout, survey));
        placer.Reserve(layout.ScaleBar);
        placer.Reserve(layout.TitleBlock);
        placer.Reserve(layout.CoordinateTable);
        placer.Reserve(layout.BearingTable);
        placer.Reserve(layout.HeaderTop);       // the survey-details heading — station labels stay off it
        placer.Reserve(layout.HeaderBottom);    // the KEY PLAN caption
        // Leg annotations, drawn first because their geometry decides where the point labels go. The
        // SplitBearing style writes the measurement split around a truncated leg instead.
        if (template.AnnotateLegs)
        {
            // Leg annotations go in before any point label is placed, so their text boxes are in
            // the placer's obstacles.
            using (surface.BeginLayer("DIMENSIONS"))
            {
                // The split-bearing path does not receive the placer, so its text reserves nothing
                // for the labels that follow.
                if (template.LegAnnotation == LegAnnotationStyle.SplitBearing)
                    ChartingRenderer.DrawSplitLegAnnotation(surface, layout, survey, transform);
                else
                    DrawLegAnnotation(surface, layout, survey, transform, placer);
            }
        }

        // The template's add-ons — only where it ships a control to reference. In ChartingHeader mode the
        // ties and station symbols inside the boundary are skipped.
        var inlineCharting = template.Composition == PlanComposition.ChartingHeader;
        // Control ties are skipped in ChartingHeader mode and whenever the template turns them
        // off.
        if (!inlineCharting && control.HasControl && template.ShowControlConnections)
        { using var _l = surface.BeginLayer("CONTROL_TIES"); DrawControlConnections(surface, layout, control, transform); }
        // The beacon size is fixed at 0.9 mm on the page, whatever the template's text height.
        var beaconRadius = transform.ToPixels(0.9);
        // Boundary beacons at every surveyed point.
        using (surface.BeginLayer("POINTS"))
        {
            // The SquareDot name is matched case-insensitively; any other value gives the filled
            // dot.
            var squareBeacons = string.Equals(template.BeaconSymbol, "SquareDot", StringComparison.OrdinalIgnoreCase);
            foreach (var coordinate in coordinates)
            {
                var page = projection.ToPage(coordinate);
                // A small open square about the corner for the SquareDot symbol; otherwise the filled dot.
                if (squareBeacons) ChartingRenderer.DrawSquareBeacon(surface, transform, page, textInk, template.RuleWidthMillimetres, PlanAnnotationLayout.BeaconSideMillimetres);
                else
                {
                    var dot = transform.ToScreen(page);
                    // A paper-filled ring at twice beaconRadius hides the boundary line under the
                    // beacon, and an ink dot at 0.7 times beaconRadius marks the point itself.
                    surface.DrawCircle(dot, beaconRadius * 2, new StrokeStyle(textInk, lineWidth * 0.7), Paper);
                    surface.DrawCircle(dot, beaconRadius * 0.7, null, textInk);
                }
            }
        }
        // Control stations reserve their symbols and labels in the placer, so the point labels
        // placed next steer clear of them.
        if (!inlineCharting && control.HasControl && template.ShowControlPoints)
        { using var _c = surface.BeginLayer("CONTROL"); DrawControlStations(surface, layout, control, transform, placer); }
        // With point labels turned off, nothing after this line is drawn.
        if (!template.ShowPointLabels) return;
        // Styled may replace the default bold point-label style with the layout's font for this
        // role.
        var fontStyle = layout.Styled(PlanFontRole.PointLabel, new TextStyle(textInk, textHeight, Bold: true));

        using (surface.BeginLayer("LABELS"))
        {
            // The placed annotations' labels with their leaders — with the fallback for layouts that
            // draw no annotations: each station's ID next to its beacon.
            var annotations = survey.HasBoundary && survey.Points.Count >= 3
                ? (template.LegAnnotation == LegAnnotationStyle.SplitBearing || !template.AnnotateLegs
                    ? PlanAnnotationLayout.Compose(layout, survey).Labels
                    : PlanAnnotationLayout.PointLabels(layout, survey, placer.Obstacles))
                : null;
            // Annotations are computed only for a closed boundary of at least three points. When
            // leg text was drawn with the placer, the point labels are laid out against the
            // placer's obstacles. With split-bearing or with no leg annotation, the composed label
            // set is used. Otherwise the value is null and the per-point fallback below runs.
            if (annotations is not null)
            {
                foreach (var placed in annotations)
                {
                    // Each leader is a list of segment pairs, drawn at 0.7 times the rule width
                    // before its label so the text sits over the line.
                    if (placed.Leader.Count > 0)
                    {
                        var leaderStroke = new StrokeStyle(textInk, transform.ToPixels(template.RuleWidthMillimetres * 0.7));
                        foreach (var (leaderPoint, leaderEnd) in placed.Leader)
                            surface.DrawLine(transform.ToScreen(leaderPoint), transform.ToScreen(leaderEnd), leaderStroke);
                    }
                    // Annotation text goes through the layout's casing; the fallback below writes
                    // raw IDs.
                    surface.DrawText(transform.ToScreen(placed.Anchor), layout.Cased(placed.Text), fontStyle);
                }
            }
            else foreach (var point in survey.Points)
            {
                var page = projection.ToPage(point.Position);
                // MeasureText returns pixels, and dividing by PixelsPerMillimetre turns that into
                // page millimetres for the placer.
                var width = surface.MeasureText(point.Id, fontStyle) / transform.PixelsPerMillimetre;
                var height = layout.AnnotationTextHeight;
                // The placer tries positions 1.6 mm from the beacon, inside layout.Drawing, and
                // records the chosen box, so later IDs avoid it.
                var placed = placer.Place(point.Id, page, width, height, layout.Drawing, offset: 1.6);
                surface.DrawText(transform.ToScreen(placed.Anchor), point.Id, fontStyle);
            }
        }
    }

    /// <summary>The word labels either side of the chosen north-arrow style.</summary>
    private static void DrawNorthArrowLabels(IDrawingSurface surface, PlanLayout layout, PageTransform transform, RgbaColor ink)
    {
        var template = layout.Template;
        var box = layout.NorthArrow;
        // Both words share a baseline 30% of the way down the arrow box, centred on its left and
        // right edges.
        var textY = box.Y + box.Height * 0.3;
        var style = new TextStyle(ink, transform.ToPixels(template.HeadingHeightMillimetres), TextAnchor.Centre);
        // An empty label is skipped; the template supplies a string for each side.
        if (template.NorthArrowLeftLabel.Length > 0)
            surface.DrawText(transform.ToScreen(new PagePoint(box.X, textY)), template.NorthArrowLeftLabel, style);
        if (template.NorthArrowRightLabel.Length > 0)
            surface.DrawText(transform.ToScreen(new PagePoint(box.Right, textY)), template.NorthArrowRightLabel, style);
    }

    /// <summary>
    /// The field notes' leg annotation: each leg's "bearing   distance" written along the line
    /// beside its midpoint, rotated to follow the leg and kept legible.
    /// </summary>
    private static void DrawLegAnnotation(IDrawingSurface surface, PlanLayout layout, PlanSurveyContent survey, PageTransform transform, LabelPlacer placer)
    {
        // A survey with no legs draws nothing, and the placer is left unchanged.
        if (survey.Legs.Count is 0) return;
        var projection = layout.Projection;
        var textPixels = transform.ToPixels(layout.AnnotationTextHeight * 0.85);
        var points = survey.Points;
        // A closed boundary has as many sides as points, and an open traverse has one fewer. For
        // example, four closed points give four sides, and the last side wraps from point 3 back
        // to point 0 through the modulo.
        var sides = survey.HasBoundary ? points.Count : points.Count - 1;
        // The loop also stops at the number of legs, so a short leg list leaves the remaining
        // sides unlabelled.
        for (var i = 0; i < sides && i < survey.Legs.Count; i++)
        {
            var a = points[i].Position;
            var b = points[(i + 1) % points.Count].Position;
            var pageA = projection.ToPage(a);
            var pageB = projection.ToPage(b);
            var mid = new PagePoint((pageA.X + pageB.X) / 2, (pageA.Y + pageB.Y) / 2);

            // Read left-to-right and upright: turn the rotation by half a turn into range.
            var angle = Math.Atan2(-(pageB.Y - pageA.Y), pageB.X - pageA.X);
            // Folding the angle into ±90° keeps text upright. For example, a leg running right to
            // left gives an angle of π, which becomes 0, so the text still reads left to right.
            if (angle > Math.PI / 2) angle -= Math.PI;
            else if (angle < -Math.PI / 2) angle += Math.PI;

            var leg = survey.Legs[i];
            // Bearing and distance are joined by three spaces.
            var text = leg.Bearing + "   " + leg.Distance;

            var dx = pageB.X - pageA.X;
            var dy = pageB.Y - pageA.Y;
            var length = double.Hypot(dx, dy);
            // (-dy, dx) divided by length is a unit normal to the leg, so the text sits 0.9 text
            // heights to one side of the midpoint. A leg along +X moves the text 0.9 heights in
            // +Y. A zero-length leg keeps the midpoint.
            var offset = layout.AnnotationTextHeight * 0.9;
            var anchor = length > 0
                ? mid.Offset(-dy / length * offset, dx / length * offset)
                : mid;

            var style = new TextStyle(Ink, textPixels, TextAnchor.Centre, false, angle);
            var width = surface.MeasureText(text, style) / transform.PixelsPerMillimetre;
            // The reserved box is axis-aligned, spans the measured text width centred on the
            // anchor, and runs one text height up from it.
            placer.Reserve(new PageRect(anchor.X - width / 2, anchor.Y - layout.AnnotationTextHeight, width, layout.AnnotationTextHeight));
            surface.DrawText(transform.ToScreen(anchor), text, style);
        }
    }

    /// <summary>
    /// The control connections of the template: the network links as heavier short-dashed lines,
    /// and the ties as fainter long-dashed lines.
    /// </summary>
    private static void DrawControlConnections(IDrawingSurface surface, PlanLayout layout, PlanControlContent control, PageTransform transform)
    {
        var template = layout.Template;
        var projection = layout.Projection;
        // Ties are drawn at 1.2 times the rule width in the faint grey, long-dashed. Network links
        // are drawn at 1.6 times the rule width in the sheet ink, short-dashed.
        var tieWidth = transform.ToPixels(template.RuleWidthMillimetres * 1.2);
        var lineWidth = transform.ToPixels(template.RuleWidthMillimetres * 1.6);

        // Every connection is clipped to layout.Drawing, so control far outside the plan's extent
        // never draws across the frame or the tables.
        foreach (var link in control.Links)
            DrawClipped(surface, layout.Drawing, transform, projection.ToPage(link.From), projection.ToPage(link.To), new StrokeStyle(Ink, lineWidth, LineStyle.Dashed));
        foreach (var tie in control.Ties)
            DrawClipped(surface, layout.Drawing, transform, projection.ToPage(tie.From), projection.ToPage(tie.To), new StrokeStyle(FaintRule, tieWidth, LineStyle.LongDashed));
    }

    /// <summary>A line drawn only where it is, clipped to the drawing area, never where it isn't.</summary>
    private static void DrawClipped(IDrawingSurface surface, PageRect region, PageTransform transform, PagePoint from, PagePoint to, StrokeStyle stroke)
    {
        // When ClipLine gives no segment, the line lies wholly outside the region and nothing is
        // drawn.
        if (PageClip.ClipLine(region, from, to) is not var (a, b)) return;
        surface.DrawLine(transform.ToScreen(a), transform.ToScreen(b), stroke);
    }

    /// <summary>
    /// The network's control stations as small symbols, with the name and (optionally)
    /// the coordinate — placed clear of the boundary.
    /// </summary>
    private static void DrawControlStations(IDrawingSurface surface, PlanLayout layout, PlanControlContent control, PageTransform transform, LabelPlacer placer)
    {
        var template = layout.Template;
        var projection = layout.Projection;
        // The station symbol is 1.8 text heights across. The same millimetre value sizes both the
        // drawn symbol and the box reserved for it.
        var baseDiameterMillimetres = template.TextHeightMillimetres * 1.8;
        var baseDiameter = transform.ToPixels(baseDiameterMillimetres);
        var lineWidth = transform.ToPixels(template.RuleWidthMillimetres * 1.6);
        var textPixels = transform.ToPixels(template.TextHeightMillimetres);
        var symbolStyle = ControlSymbols.Resolve(template.ControlSymbolStyle);

        foreach (var point in control.Stations)
        {
            var page = projection.ToPage(point.Position);
            // A station outside the drawing area gets no symbol and no label.
            if (!layout.Drawing.Contains(page)) continue;
            // One station symbol — the same one in the control diagram, so a station reads the same on both.
            symbolStyle.Draw(surface, transform.ToScreen(page), baseDiameter, ControlSymbols.Ink, Paper, lineWidth);
            // The symbol is reserved before its own label is placed, so the label cannot land on
            // it.
            placer.Reserve(new PageRect(page.X - baseDiameterMillimetres / 2, page.Y - baseDiameterMillimetres / 2, baseDiameterMillimetres, baseDiameterMillimetres));

            var textStyle = new TextStyle(ControlSymbols.Ink, textPixels, Bold: true);
            var lines = new List<string> { point.Id };
            if (template.ShowControlCoordinates)
            {
                // With coordinates shown, easting and northing follow the ID on their own lines,
                // to three decimals in the current culture.
                lines.Add(point.Position.Easting.ToString("F3", System.Globalization.CultureInfo.CurrentCulture));
                lines.Add(point.Position.Northing.ToString("F3", System.Globalization.CultureInfo.CurrentCulture));
            }
            var width = lines.Max(l => surface.MeasureText(l, textStyle) / transform.PixelsPerMillimetre);
            // The block is one line height of 1.25 text heights per line. For example, three lines
            // at 2.5 mm text make a block 9.375 mm tall.
            var height = template.TextHeightMillimetres * lines.Count * 1.25;
            // The offset from the station is 0.8 symbol diameters. The anchor returned is the top
            // line's position.
            var placedRegion = placer.Place(lines[0], page, width, height, layout.Drawing, baseDiameterMillimetres * 0.8);

            // Lines are stacked at 1.25 text heights. The ID is bold at full size, and the
            // coordinate lines are regular at 0.88 of that size.
            for (var line = 0; line < lines.Count; line++)
                surface.DrawText(
                    transform.ToScreen(placedRegion.Anchor.Offset(0, line * template.TextHeightMillimetres * 1.25)),
                    lines[line],
                    line == 0 ? textStyle : textStyle with { Bold = false, Size = textPixels * 0.88 });
        }
    }

    /// <summary>
    /// The small control diagram — the traverse network and the survey tied to it, drawn to
    /// its own consistent scale (and so not at the sheet scale, hence the note).
    /// </summary>
    private static void DrawControlDiagram(IDrawingSurface surface, PageTransform transform, PlanLayout layout, PlanSurveyContent survey, PlanControlContent control)
    {
        var ruleMillimetres = layout.Template.RuleWidthMillimetres;
        var textPixels = transform.ToPixels(layout.Template.TextHeightMillimetres);

        StrokeRect(surface, transform, layout.ControlDiagram, Ink, transform.ToPixels(ruleMillimetres));
        // The top two text heights hold the caption, and the rest is the drawing area.
        var (header, drawArea) = layout.ControlDiagram.SplitTop(layout.Template.TextHeightMillimetres * 2);
        surface.DrawText(
            transform.ToScreen(new PagePoint(header.Centre.X, header.Bottom - layout.Template.TextHeightMillimetres * 0.5)),
            "CONTROL DIAGRAM  (not to scale)",
            new TextStyle(Ink, textPixels, TextAnchor.Centre, Bold: true));

        // The extent covers both the control network and the survey, so both fit in the panel.
        var extent = control.Extent.Value.Union(survey.Extent);
        // Inset by 1.5 text heights to leave room for station IDs written beside their symbols.
        drawArea = drawArea.Inset(layout.Template.TextHeightMillimetres * 1.5);
        // An extent with zero width and zero height, such as a single point, has no scale, so only
        // the frame and caption are drawn.
        if (!drawArea.IsUsable || (extent.Width <= 0 && extent.Height <= 0)) return;
        // Takes the smaller of the horizontal and vertical fits, and a zero dimension counts as
        // infinity so it does not limit the scale. For example, a 100 by 50 mm area over a 200 by
        // 50 m extent gives min(0.5, 1) = 0.5 mm per metre.
        var scale = Math.Min(
            extent.Width > 0 ? drawArea.Width / extent.Width : double.PositiveInfinity,
            extent.Height > 0 ? drawArea.Height / extent.Height : double.PositiveInfinity);
        if (!double.IsFinite(scale) || scale <= 0) return;
        // Centres the extent in the draw area. Northing is subtracted because page Y grows
        // downward, so north points up.
        PagePoint To(DalveDex.Geometry.Coordinate c) =>
            new(drawArea.Centre.X + (c.Easting - extent.Centre.Easting) * scale,
                drawArea.Centre.Y - (c.Northing - extent.Centre.Northing) * scale);

        var boundary = survey.Points.Select(p => transform.ToScreen(To(p.Position))).ToArray();
        // Here the boundary is drawn only as a closed ring of three or more points; shorter
        // traverses show only their control.
        if (boundary.Length >= 3) surface.DrawPolyline(boundary, new StrokeStyle(Ink, transform.ToPixels(ruleMillimetres * 1.6)), closed: true);
        foreach (var link in control.Links)
            surface.DrawLine(transform.ToScreen(To(link.From)), transform.ToScreen(To(link.To)), new StrokeStyle(Ink, transform.ToPixels(ruleMillimetres), LineStyle.Dashed));
        foreach (var tie in control.Ties)
            surface.DrawLine(transform.ToScreen(To(tie.From)), transform.ToScreen(To(tie.To)), new StrokeStyle(FaintRule, transform.ToPixels(ruleMillimetres), LineStyle.LongDashed));
        var symbolSize = transform.ToPixels(layout.Template.TextHeightMillimetres * 1.4);
        var symbolStyle = ControlSymbols.Resolve(layout.Template.ControlSymbolStyle);
        foreach (var point in control.Stations)
        {
            var page = To(point.Position);
            symbolStyle.Draw(surface, transform.ToScreen(page), symbolSize, ControlSymbols.Ink, Paper, transform.ToPixels(ruleMillimetres * 1.4));
            // Station IDs sit 0.9 text heights right of the symbol and half a text height above
            // it, in slightly smaller bold text.
            surface.DrawText(transform.ToScreen(page.Offset(layout.Template.TextHeightMillimetres * 0.9, -layout.Template.TextHeightMillimetres * 0.5)),
                point.Id,
                new TextStyle(ControlSymbols.Ink, textPixels * 0.9, Bold: true));
        }
    }

    // ======================================================================
    //  Scale bar
    // ======================================================================
    private static void DrawScaleBar(IDrawingSurface surface, PlanLayout layout, PageTransform transform)
    {
        var rect = layout.ScaleBar;
        var scale = layout.Scale.Scale;
        // The bar aims for 45% of the region's width, capped at 70 mm on the page.
        var pageLength = Math.Min(rect.Width * 0.45, 70);    // mm on the page
        // The target length is converted to ground metres and rounded down to a 1-2-5 step, then
        // converted back. For example, if 70 mm reads as 35 m, the step is 20 m and the bar is
        // drawn at that ground length's page length.
        var groundLength = RoundGroundDistance(scale.PageToGround(pageLength));
        var barLength = scale.GroundToPage(groundLength);
        // A bar that would be zero-length or overrun its region is not drawn at all.
        if (barLength <= 0 || barLength > rect.Width) return;

        var ruleMillimetres = layout.Template.RuleWidthMillimetres;
        var strokeWidth = transform.ToPixels(ruleMillimetres * 1.6);
        var y = rect.Y + rect.Height * 0.55;
        var left = rect.X;

        // The same plan-only test as RenderSheet, so control plans and key-plan sheets keep a
        // black scale bar whatever the template's text colour.
        var ink = layout.Drafting?.PlanMode == SurveyPlanMode.Control || layout.Template.Composition == PlanComposition.KeyPlanSheet
            ? RgbaColor.Parse("#111111")
            : ChartingRenderer.Colour(layout.Template.TextColour, Ink);
        surface.DrawLine(transform.ToScreen(new PagePoint(left, y)), transform.ToScreen(new PagePoint(left + barLength, y)), new StrokeStyle(ink, strokeWidth));
        // Three ticks, at the start, the middle and the end, each extending 1.4 mm above and below
        // the bar.
        foreach (var tickX in new[] { left, left + barLength / 2, left + barLength })
            surface.DrawLine(transform.ToScreen(new PagePoint(tickX, y - 1.4)), transform.ToScreen(new PagePoint(tickX, y + 1.4)), new StrokeStyle(ink, strokeWidth));

        // The bar is labelled 0 at its start and the rounded ground length at its end,
        // with the plan's scale written beside it.
        var textPixels = transform.ToPixels(layout.ScaleTextHeight);
        var fontStyle = layout.Styled(PlanFontRole.Scale, new TextStyle(ink, textPixels, TextAnchor.Centre));
        // Both end labels sit 2.2 mm above the bar. The scale statement follows 6 mm past the
        // bar's right end.
        surface.DrawText(transform.ToScreen(new PagePoint(left, y - 2.2)), layout.Cased("0"), fontStyle);
        surface.DrawText(transform.ToScreen(new PagePoint(left + barLength, y - 2.2)), layout.Cased(FormatGround(groundLength)), fontStyle);
        surface.DrawText(
            transform.ToScreen(new PagePoint(left + barLength + 6, y + 1)),
            layout.Cased($"SCALE {scale}"),
            layout.Styled(PlanFontRole.Scale, new TextStyle(ink, textPixels, TextAnchor.Left, Bold: true)));
    }

    /// <summary>
    /// A schedule continuation sheet: the conventional frame, the sheet's slice of the schedule,
    /// the title block and the sheet number.
    /// </summary>
    private static void RenderContinuationSheet(IDrawingSurface surface, PlanDocument document, PlanSheet sheet, PageTransform transform, bool drawPageEdge)
    {
        var layout = sheet.Layout;
        var template = layout.Template;
        // deferTemplate is false because no survey is drawn on this sheet for the template to
        // mask.
        DrawSheetFurniture(surface, layout, transform, drawPageEdge, document.TitleBlock, deferTemplate: false);
        // The continued slice is drawn only when the sheet carries a schedule and the
        // coordinate-table region is usable. Its rows and first index come from the sheet.
        if (layout.CoordinateTable.IsUsable && sheet.Schedule is { } schedule)
            using (surface.BeginLayer("TABLES"))
                DrawTable(surface, transform, layout, layout.CoordinateTable, schedule, sheet.Rows, sheet.FirstRow, document);
        if (layout.TitleBlock.IsUsable)
            using (surface.BeginLayer("TITLE_BLOCK"))
                DrawTitleBlock(surface, transform, layout, document.Survey, document.TitleBlock);
        // The sheet number sits 2 mm inside the inner frame's bottom-left corner.
        using (surface.BeginLayer("ANNOTATIONS"))
        surface.DrawText(
            transform.ToScreen(new PagePoint(layout.FrameInner.X + 2, layout.FrameInner.Bottom - 2)),
            $"SHEET {sheet.Number} OF {sheet.SheetCount}",
            new TextStyle(Ink, transform.ToPixels(template.TextHeightMillimetres), Bold: true));
    }

    /// <summary>One schedule-driven table — caption, optional "(CONTINUED)" mark, header and body
    /// rows; when the schedule runs on past this page, a note names the sheet that continues it.</summary>
    private static void DrawTable(IDrawingSurface surface, PageTransform transform, PlanLayout layout, PageRect bounds, PlanSchedule schedule, IReadOnlyList<string[]> rows, int firstRow, PlanDocument document)
    {
        // Any slice not starting at row 0 is marked as continued.
        var caption = firstRow <= 0 ? schedule.Caption : schedule.Caption + "  (CONTINUED)";
        var headings = schedule.Headings.ToArray();
        var fractions = schedule.ColumnFractions.ToArray();
        var template = layout.Template;
        var ruleMillimetres = template.RuleWidthMillimetres;
        var rowHeight = template.TableRowHeightMillimetres;
        var textPixels = transform.ToPixels(template.TextHeightMillimetres);

        StrokeRect(surface, transform, bounds, Ink, transform.ToPixels(ruleMillimetres));

        // The caption band is 1.2 row heights tall; the body below holds the header row and the
        // data rows.
        var (head, body) = bounds.SplitTop(rowHeight * 1.2);
        var baseline = head.Bottom - rowHeight * 0.35;
        // This compares the region's full capacity with the schedule's total rows. When rows run
        // on past this page, the caption moves to the left so the continuation note fits on the
        // right. For example, with firstRow 0, a capacity of 20 and 35 rows, the caption is
        // left-aligned.
        var continued = firstRow + Capacity(bounds, rowHeight) < schedule.Rows.Count;
        surface.DrawText(transform.ToScreen(new PagePoint(continued ? bounds.X + 2 : head.Centre.X, baseline)), caption, new TextStyle(Ink, textPixels, continued ? TextAnchor.Left : TextAnchor.Centre, Bold: true));
        surface.DrawLine(transform.ToScreen(new PagePoint(bounds.X, head.Bottom)), transform.ToScreen(new PagePoint(bounds.Right, head.Bottom)), new StrokeStyle(Ink, transform.ToPixels(ruleMillimetres)));

        // Column edges proportional to the schedule's own fractions, over the working width.
        var columnX = new double[headings.Length + 1];
        // There is one more edge than columns, and each edge adds its column's share of the body
        // width. For example, a 100 mm body with fractions 0.2, 0.4 and 0.4 gives edges at X,
        // X+20, X+60 and X+100.
        columnX[0] = body.X;
        for (var i = 0; i < headings.Length; i++)
            columnX[i + 1] = columnX[i] + body.Width * fractions[i];

        var y = body.Y;
        // The header row is bold at the top of the body, followed by a full-width rule.
        DrawRow(surface, transform, headings, columnX, y, rowHeight, textPixels, bold: true);
        y += rowHeight;
        surface.DrawLine(transform.ToScreen(new PagePoint(bounds.X, y)), transform.ToScreen(new PagePoint(bounds.Right, y)), new StrokeStyle(Ink, transform.ToPixels(ruleMillimetres)));

        // Draws the rows given, but no more than the region holds. The extra rows belong to later
        // sheets.
        var capacity = Math.Min(rows.Count, PlanTableMetrics.RowCapacity(bounds, rowHeight));
        for (var i = 0; i < capacity; i++)
        {
            DrawRow(surface, transform, rows[i], columnX, y, rowHeight, textPixels, bold: false);
            y += rowHeight;
        }

        // When rows remain after this page, note where the schedule continues.
        var note = firstRow + capacity < schedule.Rows.Count ? ContinuationNote(document, schedule, firstRow + capacity) : null;
        // The note shares the caption's baseline, right-aligned 2 mm inside the frame, in smaller
        // grey text.
        if (note is not null)
            surface.DrawText(transform.ToScreen(new PagePoint(bounds.Right - 2, baseline)), note, new TextStyle(FaintRule, textPixels * 0.75, TextAnchor.Right));
    }

    /// <summary>The leg table — its blocks of rows side by side, and the reference line beneath.</summary>
    private static void DrawLegTable(IDrawingSurface surface, PageTransform transform, PlanLayout layout, LegTableGeometry table)
    {
        var ruleMillimetres = layout.Template.RuleWidthMillimetres;
        var textPixels = transform.ToPixels(table.TextHeight);
        var heavyRule = new StrokeStyle(Ink, transform.ToPixels(ruleMillimetres * 1.2));
        var lightRule = new StrokeStyle(Ink, transform.ToPixels(ruleMillimetres * 0.6));

        if (table.HasTable)
        {
            var blockWidth = table.BlockWidth;
            for (var block = 0; block < table.BlockCount; block++)
            {
                // Rows are split into blocks of RowsPerBlock, laid out left to right. The last
                // block may be shorter.
                var firstRow = block * table.RowsPerBlock;
                var rowCount = Math.Min(table.RowsPerBlock, table.Rows.Count - firstRow);
                // Stops once the rows run out, even if BlockCount allows more blocks.
                if (rowCount <= 0) break;
                var left = table.Table.X + block * (blockWidth + table.BlockGap);
                // Each block frame is tall enough for one heading row plus its data rows.
                var frame = new PageRect(left, table.Table.Y, blockWidth, table.RowHeight * (1 + rowCount));
                StrokeRect(surface, transform, frame, Ink, heavyRule.Width);

                var columnX = new double[table.ColumnWidths.Count + 1];
                columnX[0] = left;
                for (var column = 0; column < table.ColumnWidths.Count; column++)
                    columnX[column + 1] = columnX[column] + table.ColumnWidths[column];
                // Inner column lines start at column 1, because the frame itself draws the outer
                // edges.
                for (var column = 1; column < table.ColumnWidths.Count; column++)
                    surface.DrawLine(transform.ToScreen(new PagePoint(columnX[column], frame.Y)), transform.ToScreen(new PagePoint(columnX[column], frame.Bottom)), lightRule);
                // The rule under the heading row is heavier than the rest.
                for (var row = 1; row <= rowCount; row++)
                {
                    var ruleY = frame.Y + row * table.RowHeight;
                    surface.DrawLine(transform.ToScreen(new PagePoint(frame.X, ruleY)), transform.ToScreen(new PagePoint(frame.Right, ruleY)), row == 1 ? heavyRule : lightRule);
                }

                var headingStyle = layout.Styled(PlanFontRole.Bearing, new TextStyle(Ink, textPixels, TextAnchor.Centre, Bold: true));
                for (var column = 0; column < table.ColumnWidths.Count; column++)
                    surface.DrawText(transform.ToScreen(new PagePoint((columnX[column] + columnX[column + 1]) / 2, frame.Y + table.RowHeight * 0.7)), layout.Cased(table.Headings[column]), headingStyle);

                for (var row = 0; row < rowCount; row++)
                {
                    var cells = table.Rows[firstRow + row];
                    var baseline = frame.Y + (row + 1) * table.RowHeight + table.RowHeight * 0.7;
                    for (var column = 0; column < cells.Length && column < table.ColumnWidths.Count; column++)
                    {
                        // Column 2 takes the bearing font and column 3 the distance font; the rest
                        // use the point-label font.
                        var role = column == 3 ? PlanFontRole.Distance : column == 2 ? PlanFontRole.Bearing : PlanFontRole.PointLabel;
                        // Only the first two columns go through the layout's casing; bearings and
                        // distances are written as given.
                        surface.DrawText(
                            transform.ToScreen(new PagePoint((columnX[column] + columnX[column + 1]) / 2, baseline)),
                            column < 2 ? layout.Cased(cells[column]) : cells[column],
                            layout.Styled(role, new TextStyle(Ink, textPixels, TextAnchor.Centre)));
                    }
                }
            }
        }

        if (table.HasReference)
        {
            // Only the caption before the colon follows the layout's casing.
            var colon = table.ReferenceText.IndexOf(':', StringComparison.Ordinal);
            // For example, "Reference: text" becomes the cased "Reference" followed by ": text".
            // When the colon is missing or comes first, the whole text is left as it is.
            var reference = colon > 0 ? layout.Cased(table.ReferenceText.Substring(0, colon)) + table.ReferenceText.Substring(colon) : table.ReferenceText;
            surface.DrawText(
                transform.ToScreen(new PagePoint(table.Reference.X, table.Reference.Y + table.Reference.Height * 0.72)),
                reference,
                layout.Styled(PlanFontRole.Coordinate, new TextStyle(Ink, textPixels, TextAnchor.Left, Bold: true)));
        }
    }

    /// <summary>
    /// Rows that fit in a table region, shared with DrawTable's continuation test.
    /// </summary>
    private static int Capacity(PageRect bounds, double rowHeight) => PlanTableMetrics.RowCapacity(bounds, rowHeight);

    /// <summary>The note naming the sheet that holds the schedule's next row ("…continued" when no sheet does).</summary>
    private static string ContinuationNote(PlanDocument document, PlanSchedule schedule, int nextRow)
    {
        // The continuing sheet is the one whose schedule has the same kind and whose slice starts
        // exactly at nextRow.
        var next = document.Sheets.FirstOrDefault(s => s.Schedule is { } ns && ns.Kind == schedule.Kind && s.FirstRow == nextRow);
        return next is { } n ? $"continued on sheet {n.Number} of {n.SheetCount}" : "…continued";
    }

    private static void DrawRow(IDrawingSurface surface, PageTransform transform, string[] cells, double[] columnX, double y, double rowHeight, double textPixels, bool bold)
    {
        // Text sits on a baseline 72% of the way down each row.
        var baseline = y + rowHeight * 0.72;
        for (var i = 0; i < cells.Length && i < columnX.Length - 1; i++)
        {
            // The first column is left-aligned 1 mm inside its left edge. Every other column is
            // right-aligned 1 mm inside its right edge, which lines up numbers.
            var rightAligned = i > 0;
            var x = rightAligned ? columnX[i + 1] - 1 : columnX[i] + 1;
            surface.DrawText(transform.ToScreen(new PagePoint(x, baseline)), cells[i], new TextStyle(Ink, textPixels, rightAligned ? TextAnchor.Right : TextAnchor.Left, bold));
        }
    }

    // ======================================================================
    //  Title block
    // ======================================================================
    private static void DrawTitleBlock(IDrawingSurface surface, PageTransform transform, PlanLayout layout, PlanSurveyContent survey, TitleBlockContent content)
    {
        var template = layout.Template;
        var rect = layout.TitleBlock;
        var ruleMillimetres = template.RuleWidthMillimetres;
        var textPixels = transform.ToPixels(template.TextHeightMillimetres);
        var headingPixels = transform.ToPixels(template.HeadingHeightMillimetres);

        // The title block's outline is heavier than the rules inside it.
        StrokeRect(surface, transform, rect, Ink, transform.ToPixels(ruleMillimetres * 1.6));

        // The drawing's name, then the fields of the template's ordered title block — each
        // label above its value.
        var (name, body) = rect.SplitTop(template.HeadingHeightMillimetres * 2);
        // The heading is fixed, centred in a band two heading heights tall.
        surface.DrawText(
            transform.ToScreen(new PagePoint(name.Centre.X, name.Bottom - template.HeadingHeightMillimetres * 0.5)),
            "SURVEY PLAN",
            new TextStyle(Ink, headingPixels, TextAnchor.Centre, Bold: true));

        surface.DrawLine(transform.ToScreen(new PagePoint(rect.X, name.Bottom)), transform.ToScreen(new PagePoint(rect.Right, name.Bottom)), new StrokeStyle(Ink, transform.ToPixels(ruleMillimetres)));

        var fields = template.TitleBlockFields;
        // With no fields, or no room below the heading, only the outline and heading are drawn.
        if (fields.Count is 0 || !body.IsUsable) return;

        // Each field gets an equal share of the body, capped at 2.4 table row heights. For
        // example, a 60 mm body with five fields and 5 mm rows gives min(12, 12) = 12 mm per
        // field.
        var rowMillimetres = Math.Min(body.Height / fields.Count, template.TableRowHeightMillimetres * 2.4);
        var y = body.Y;
        foreach (var field in fields)
        {
            // Fields that would overflow the body are dropped. The 0.01 mm tolerance keeps the
            // last exact fit from being lost to floating-point rounding.
            if (y + rowMillimetres > body.Bottom + 0.01) break;
            // The area field shows the survey's area text, in the area colour.
            var isArea = field.Field.Equals("Area", StringComparison.OrdinalIgnoreCase);
            // The label sits at 42% of the row, in smaller type, with its value below at 88%.
            surface.DrawText(
                transform.ToScreen(new PagePoint(body.X + 1.5, y + rowMillimetres * 0.42)),
                field.Label,
                new TextStyle(isArea ? AreaInk : FaintRule, textPixels * 0.82));
            // The Area field takes its text from the survey rather than from the title-block
            // content.
            var value = isArea ? survey.AreaText : content.Get(field.Field);
            var valueStyle = new TextStyle(isArea ? AreaInk : Ink, textPixels, Bold: true);
            surface.DrawText(transform.ToScreen(new PagePoint(body.X + 1.5, y + rowMillimetres * 0.88)), value, valueStyle);
            y += rowMillimetres;
            // A faint rule closes each field across the full title-block width.
            surface.DrawLine(transform.ToScreen(new PagePoint(rect.X, y)), transform.ToScreen(new PagePoint(rect.Right, y)), new StrokeStyle(FaintRule, transform.ToPixels(ruleMillimetres * 0.7)));
        }
    }

    // ======================================================================
    //  Primitives
    // ======================================================================
    private static void FillRect(IDrawingSurface surface, PageTransform transform, PageRect rect, RgbaColor fill)
    {
        // Draws a fill with no stroke; the masks and the page paper rely on this.
        var (origin, size) = transform.ToScreen(rect);
        surface.DrawRectangle(origin, size, null, fill);
    }

    private static void StrokeRect(IDrawingSurface surface, PageTransform transform, PageRect rect, RgbaColor ink, double width)
    {
        var (origin, size) = transform.ToScreen(rect);
        surface.DrawRectangle(origin, size, new StrokeStyle(ink, width));
    }

    /// <summary>Rounds a ground distance down to the conventional 1, 2 or 5 (× 10ⁿ) metres.</summary>
    private static double RoundGroundDistance(double metres)
    {
        // Negative powers of ten included, so a small plan's scale bar steps 0.005, 0.01, 0.02, 0.05 …
        if (!double.IsFinite(metres) || metres <= 0) return 1;
        // Example: 35 m gives power 1, magnitude 10 and fraction 3.5, which rounds down to 2 × 10
        // = 20 m. For 0.037 m, magnitude 0.01 and fraction 3.7 give 0.02 m.
        var power = Math.Floor(Math.Log10(metres));
        var magnitude = Math.Pow(10, power);
        var fraction = metres / magnitude;
        // Fractions lie in [1, 10), so they always fall to 1, 2 or 5, and the result never exceeds
        // the input.
        return (fraction >= 5 ? 5 : fraction >= 2 ? 2 : 1) * magnitude;
    }

    /// <summary>
    /// Distances from 1000 m are shown in kilometres with at most one decimal, so 1500 becomes "1.5
    /// km" and 2000 "2 km"; a 20 m bar reads "20 m".
    /// </summary>
    private static string FormatGround(double metres) =>
        metres >= 1000 ? (metres / 1000).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " km"
                       : metres.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " m";
}
