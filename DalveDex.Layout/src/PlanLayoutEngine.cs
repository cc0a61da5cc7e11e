using DalveDex.Geometry;
using DalveDex.Layout.Templates;

namespace DalveDex.Layout;

/// <summary>Turns a <see cref="SurveyPlanTemplate"/> and a survey (or an already-built plan) into a concrete <see cref="PlanLayout"/>.</summary>
public static partial class PlanLayoutEngine
{
    private const double ScaleBarHeightMillimetres = 12;
    private const double GutterMillimetres = 4;
    private const double TitleBlockShareOfColumn = 0.55;

    /// <summary>Builds a printed plan: or, for <see cref="PlanComposition.KeyPlanSheet"/>, the layout behind a standalone key plan.</summary>
    /// <remarks>
    /// <para><see cref="PageOrientation.Automatic"/> chooses the orientation whose drawing
    /// region fits the survey at the larger round scale; when both fit equally it picks the one whose aspect ratio
    /// is closer to the survey's, and falls back to portrait — the agreed assumption.</para>
    /// <para><see cref="PlanComposition.ChartingHeader"/> ignores the title-block and table placements and lays out
    /// the cadastral sheet instead.</para>
    /// </remarks>
    public static PlanLayout Build(
        SurveyPlanTemplate template,
        BoundingBox extent,
        int pointCount,
        int legCount,
        PlanScale? scaleOverride = null,
        PaperSize? paperOverride = null,
        PageOrientation? orientationOverride = null,
        int controlCount = 0,
        BoundingBox? contextExtent = null,
        PlanDrafting? drafting = null)
    {
        // The plan is built undrafted and then moved into place by ApplyDrafting.
        var built =
            template.Composition == PlanComposition.KeyPlanSheet
                ? BuildKeyPlanSheet(
                    template,
                    paperOverride ?? template.ResolvePaperSize(),
                    ResolveOrientation(template, orientationOverride),
                    extent,
                    scaleOverride)
                // The charting header takes the drafted overload too, so a digital sheet can also carry a
                // key-plan inset — but only when the draft turns one on, or the call is just Build by another name.
                : template.Composition == PlanComposition.ChartingHeader && drafting is { ShowKeyPlan: true }
                    ? BuildCharting(
                        template,
                        paperOverride ?? template.ResolvePaperSize(),
                        ResolveOrientation(template, orientationOverride),
                        extent,
                        scaleOverride,
                        contextExtent,
                        drafting,
                        drafting.SheetTemplate)
                : BuildUndrafted(template, extent, pointCount, legCount, scaleOverride, paperOverride, orientationOverride, controlCount, contextExtent, drafting?.SheetTemplate);
        // The offsets are applied only after the whole plan is built. OffsetFor must see the
        // undrafted layout, so any draft offsets derived from it do not pile up on top of a move
        // already made.
        return drafting is null ? built : ApplyDrafting(built, extent, drafting);
    }

    /// <summary>
    /// Moves an <b>already-built</b> plan by <paramref name="drafting"/>'s offsets — with
    /// <see cref="PlanDrafting.TitleBlockOffsetXMillimetres"/>/<see cref="PlanDrafting.TitleBlockOffsetYMillimetres"/>
    /// shifting the title block and header bands — and switches off the annotations the draft has turned off.
    /// </summary>
    public static PlanLayout ApplyDrafting(PlanLayout layout, BoundingBox extent, PlanDrafting drafting)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(drafting);

        // Only the viewport moves. The scale and the ground centre carry over unchanged, so every
        // drawn feature shifts by exactly the draft offset on the page.
        PlanProjection current = layout.Projection;
        PageRect shifted = current.Viewport with
        {
            X = current.Viewport.X + drafting.OffsetXMillimetres,
            Y = current.Viewport.Y + drafting.OffsetYMillimetres,
        };
        PlanProjection projection = new(current.Scale, shifted, current.GroundCentre);
        // The geometry extent is recomputed from the shifted projection. Keeping the old value
        // would leave it pointing at the pre-draft position.
        PageRect geometryExtent = projection.PageExtentOf(extent);

        // Unless the draft shows legs on the lines, the in-survey leg notes are switched off,
        // and coordinate ties go when the draft hides coordinate callouts.
        SurveyPlanTemplate template = layout.Template;

        // Leg notes stay on only when the draft's LegDisplay is Labels or Both. Any other value
        // switches AnnotateLegs off.
        if (drafting.LegDisplay is not (PlanLegDisplay.Labels or PlanLegDisplay.Both) && template.AnnotateLegs)
        {
            // The template is a record, so this produces a changed copy and the layout's original
            // template is left as it was.
            template = template with { AnnotateLegs = false };
        }

        if (!drafting.ShowCoordinateCallouts && template.ShowCoordinateTie)
        {
            template = template with { ShowCoordinateTie = false };
        }

        // The title block, header bands and scale bar move by their offsets (see ControlInsetLayout.Offset).
        // The control schedules/diagram are left where the layout put them: the draft exposes no handle for those yet.
        return layout with
        {
            Template = template,
            Projection = projection,
            GeometryExtent = geometryExtent,
            Drafting = drafting,
            // The title block and both header bands move by the title-block offset.
            TitleBlock = ControlInsetLayout.Offset(layout.TitleBlock, layout.FrameInner, drafting.TitleBlockOffsetXMillimetres, drafting.TitleBlockOffsetYMillimetres),
            // The scale bar follows the title block only when TitleBlockLinksScaleBar is on, and always adds
            // its own offset, so the bar can move on its own.
            ScaleBar = ControlInsetLayout.Offset(
                layout.ScaleBar,
                layout.FrameInner,
                (drafting.TitleBlockLinksScaleBar ? drafting.TitleBlockOffsetXMillimetres : 0) + drafting.ScaleBarOffsetXMillimetres,
                (drafting.TitleBlockLinksScaleBar ? drafting.TitleBlockOffsetYMillimetres : 0) + drafting.ScaleBarOffsetYMillimetres),
            HeaderTop = ControlInsetLayout.Offset(layout.HeaderTop, layout.FrameInner, drafting.TitleBlockOffsetXMillimetres, drafting.TitleBlockOffsetYMillimetres),
            HeaderBottom = ControlInsetLayout.Offset(layout.HeaderBottom, layout.FrameInner, drafting.TitleBlockOffsetXMillimetres, drafting.TitleBlockOffsetYMillimetres),
        };
    }

    // On the key-plan and charting paths Automatic reads as portrait - the print settings offer paper plus
    // portrait/landscape and nothing else.
    private static PageOrientation ResolveOrientation(SurveyPlanTemplate template, PageOrientation? chosen) =>
        (chosen ?? template.Orientation) == PageOrientation.Automatic ? PageOrientation.Portrait : (chosen ?? template.Orientation);

    /// <summary>The standalone key-plan sheet: header and footer bands over the frame's own map area.</summary>
    private static PlanLayout BuildKeyPlanSheet(SurveyPlanTemplate template, PaperSize paper, PageOrientation orientation, BoundingBox extent, PlanScale? scaleOverride)
    {
        PageRect page = paper.Bounds(orientation);
        template = SheetFurniture.Scaled(template, SheetFurniture.Factor(template, page));
        PageRect frameOuter = template.Margins.Apply(page);                  // the drawn sheet
        // A negative frame inset is clamped to zero here, so the inner frame never grows past the
        // outer frame.
        PageRect frameInner = frameOuter.Inset(Math.Max(0, template.FrameInsetMillimetres));
        PageRect content = frameInner.Inset(template.ContentPaddingMillimetres);

        // For example, 3 header lines with 3.5 mm headings give a band of 3 × 3.5 × 1.9 = 19.95
        // mm.
        double headerHeight = template.HeaderLines.Count * template.HeadingHeightMillimetres * HeaderLinePitch;
        (PageRect headerTop, PageRect afterTop) = content.SplitTop(headerHeight);

        double footerHeight = template.HeaderFooterLines.Count * template.HeadingHeightMillimetres * HeaderLinePitch;
        (PageRect headerBottom, PageRect afterFooter) = afterTop.SplitTop(footerHeight);

        // Half a line of breathing room under the bands, inside the map area.
        PageRect drawn = afterFooter.Inset(0, template.HeadingHeightMillimetres * HeaderLinePitch * 0.5, 0, 0);

        (ScaleChoice choice, PlanProjection projection) = KeyPlanFrame.Compose(drawn, extent, scaleOverride);

        // There is no title block, table, north arrow or scale bar on this sheet, so all of them
        // are left empty.
        return new PlanLayout
        {
            Template = template,
            Paper = paper,
            Orientation = orientation,
            Page = page,
            FrameOuter = frameOuter,
            FrameInner = frameInner,
            Content = content,
            Drawing = drawn,                  // the frame's own map area
            TitleBlock = PageRect.Empty,
            CoordinateTable = PageRect.Empty,
            BearingTable = PageRect.Empty,
            ControlSchedule = PageRect.Empty,
            ControlDiagram = PageRect.Empty,
            NorthArrow = PageRect.Empty,
            ScaleBar = PageRect.Empty,
            Projection = projection,
            Scale = choice,
            GeometryExtent = projection.PageExtentOf(extent),
            HeaderTop = headerTop,
            HeaderBottom = headerBottom,
            KeyPlan = drawn,             // the frame's own viewport — there is no separate little locator box here
        };
    }

    /// <summary>Where the plan sits within its print area on one axis — nudge by a margin from an edge, or centre.</summary>
    public enum Horizontal { Left, Centre, Right }

    /// <summary><inheritdoc cref="Horizontal"/></summary>
    public enum Vertical { Top, Centre, Bottom }

    /// <summary>
    /// <para>The offset to add to <paramref name="undrafted"/>'s geometry so it sits where the user's margins ask,
    /// relative to the viewport of the plan's projection.</para>
    /// <para><paramref name="undrafted"/> must <b>not</b> have been moved already: this has to be computed from the
    /// engine's own layout, or the second move would pile up on top of the first.</para>
    /// </summary>
    public static (double X, double Y) OffsetFor(PlanLayout undrafted, Horizontal horizontal, Vertical vertical, double marginMillimetres = 12)
    {
        // The result is the move needed, not a position. For example, with a viewport X of 20, a
        // 12 mm margin and geometry at X 50, Left gives 20 + 12 − 50 = −18.
        ArgumentNullException.ThrowIfNull(undrafted);
        PageRect geometry = undrafted.GeometryExtent;
        PageRect area = undrafted.Projection.Viewport;
        // Any value other than Left or Right, including Centre, centres the geometry on this axis.
        // The same holds for the vertical switch.
        double x = horizontal switch
        {
            Horizontal.Left => area.X + marginMillimetres - geometry.X,
            Horizontal.Right => area.Right - marginMillimetres - geometry.Right,
            _ => area.Centre.X - geometry.Centre.X,
        };
        double y = vertical switch
        {
            Vertical.Top => area.Y + marginMillimetres - geometry.Y,
            Vertical.Bottom => area.Bottom - marginMillimetres - geometry.Bottom,
            _ => area.Centre.Y - geometry.Centre.Y,
        };
        return (x, y);
    }

    // Build without a draft: resolves paper and orientation (Automatic probes both), then lays out the sheet.
    private static PlanLayout BuildUndrafted(
        SurveyPlanTemplate template,
        BoundingBox extent,
        int pointCount,
        int legCount,
        PlanScale? scaleOverride,
        PaperSize? paperOverride,
        PageOrientation? orientationOverride,
        int controlCount,
        BoundingBox? contextExtent,
        SheetTemplate? sheet = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        PaperSize paper = paperOverride ?? template.ResolvePaperSize();
        PageOrientation chosen = orientationOverride ?? template.Orientation;
        // Automatic is settled by building both orientations. Only this path probes; the key-plan
        // and charting paths read Automatic as portrait.
        PageOrientation orientation = chosen == PageOrientation.Automatic
            ? ChooseOrientation(template, paper, extent, pointCount, legCount, scaleOverride, controlCount)
            : chosen;

        if (template.Composition != PlanComposition.ChartingHeader)
        {
            return BuildFor(template, paper, orientation, extent, pointCount, legCount, scaleOverride, controlCount);
        }

        // The charting path gets no draft here, so it never lays out a key-plan inset from this
        // call.
        return BuildCharting(template, paper, orientation, extent, scaleOverride, contextExtent, null, sheet);
    }

    /// <summary>The layout for a "continuation" sheet: the title block, with the coordinate table taking the rest of the content - no drawing.</summary>
    public static PlanLayout BuildContinuation(PlanLayout plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        SurveyPlanTemplate template = plan.Template;
        PageRect content = plan.Content;
        PageRect titleBlock = PageRect.Empty;
        PageRect drawing = content;

        // The continuation sheet keeps the main plan's title-block width. The block's height is
        // capped so it never runs past the column.
        if (template.TitleBlock == TitleBlockPlacement.RightColumn && plan.TitleBlock.IsUsable)
        {
            (PageRect main, PageRect titleColumn) = drawing.SplitRight(plan.TitleBlock.Width);
            drawing = main.Inset(0, 0, GutterMillimetres, 0);
            titleBlock = new PageRect(titleColumn.X, titleColumn.Y, titleColumn.Width, Math.Min(titleColumn.Height, TitleBlockHeight(template)));
        }
        else if (template.TitleBlock == TitleBlockPlacement.BottomStrip && plan.TitleBlock.IsUsable)
        {
            (PageRect area, titleBlock) = drawing.SplitBottom(plan.TitleBlock.Height);
            drawing = area.Inset(0, 0, 0, GutterMillimetres);
        }

        // The coordinate table takes over all the room the drawing and other blocks had, so long
        // point lists can continue on this sheet.
        return plan with
        {
            Drawing = PageRect.Empty,
            TitleBlock = titleBlock,
            CoordinateTable = drawing,
            BearingTable = PageRect.Empty,
            ControlSchedule = PageRect.Empty,
            ControlDiagram = PageRect.Empty,
            NorthArrow = PageRect.Empty,
            ScaleBar = PageRect.Empty,
        };
    }

    private static PageOrientation ChooseOrientation(
        SurveyPlanTemplate template,
        PaperSize paper,
        BoundingBox extent,
        int pointCount,
        int legCount,
        PlanScale? scaleOverride,
        int controlCount)
    {
        // Both candidates are fully built with the same inputs. This is why BuildFor has to stay
        // free of side effects.
        PlanLayout portrait = BuildFor(template, paper, PageOrientation.Portrait, extent, pointCount, legCount, scaleOverride, controlCount);
        PlanLayout landscape = BuildFor(template, paper, PageOrientation.Landscape, extent, pointCount, legCount, scaleOverride, controlCount);

        // The more parcel on the page after the round-up wins the larger printed scale, so prefer that orientation…
        if (landscape.Scale.Scale < portrait.Scale.Scale)
        {
            return PageOrientation.Landscape;
        }

        if (portrait.Scale.Scale < landscape.Scale.Scale)
        {
            return PageOrientation.Portrait;
        }

        // …otherwise the orientation whose drawing region best matches the survey's own shape.
        double surveyAspect = AspectOf(extent.Width, extent.Height);
        double mismatchPortrait = AspectMismatch(surveyAspect, portrait.Drawing.AspectRatio);
        double mismatchLandscape = AspectMismatch(surveyAspect, landscape.Drawing.AspectRatio);

        // A tie on mismatch goes to portrait.
        return mismatchLandscape < mismatchPortrait ? PageOrientation.Landscape : PageOrientation.Portrait;
    }

    /// <summary>
    /// A survey with no height has an infinite aspect ratio, which AspectMismatch handles as the
    /// longest possible shape.
    /// </summary>
    private static double AspectOf(double width, double height) =>
        height > 0 ? width / height : double.PositiveInfinity;

    /// <summary>How far apart two aspect ratios are, as an absolute log-ratio (so 2:1 vs 1:1 counts the same as 1:2 vs 1:1).</summary>
    private static double AspectMismatch(double surveyAspect, double regionAspect)
    {
        // A zero-height survey has no finite ratio to compare. Returning −regionAspect ranks the widest
        // drawing region as the best match.
        if (!double.IsFinite(surveyAspect) || surveyAspect <= 0)
        {
            return -regionAspect; // longest survey: take the most elongated area available
        }

        // For example, a survey aspect of 2 against a region aspect of 1 gives |ln 2| ≈ 0.69, the
        // same as 1 against 2. An unusable region aspect always loses the comparison.
        return !double.IsFinite(regionAspect) || regionAspect <= 0 ? double.PositiveInfinity : Math.Abs(Math.Log(surveyAspect / regionAspect));
    }

    // The body of Build for a template that lays out its own drawing sheet - a pure function of its inputs.
    private static PlanLayout BuildFor(
        SurveyPlanTemplate template,
        PaperSize paper,
        PageOrientation orientation,
        BoundingBox extent,
        int pointCount,
        int legCount,
        PlanScale? scaleOverride,
        int controlCount)
    {
        // This branch hands charting off with no context, draft or sheet template.
        if (template.Composition == PlanComposition.ChartingHeader)
        {
            // Reached only through Build's Automatic-orientation probe - every other path spells its own composition out.
            return BuildCharting(template, paper, orientation, extent, scaleOverride, null, null, null);
        }

        PageRect page = paper.Bounds(orientation);
        // The sheet furniture is scaled to the paper.
        double furnitureScale = SheetFurniture.Factor(template, page);
        // Every later size is read from the scaled template, so the furniture factor has to be
        // applied before the frame is measured.
        template = SheetFurniture.Scaled(template, furnitureScale);
        PageRect frameOuter = template.Margins.Apply(page);
        PageRect frameInner = frameOuter.Inset(template.FrameInsetMillimetres);
        PageRect content = frameInner.Inset(template.ContentPaddingMillimetres);

        PageRect remaining = content;
        PageRect titleBlock = PageRect.Empty;
        PageRect coordinateTable = PageRect.Empty;
        PageRect bearingTable = PageRect.Empty;
        PageRect controlSchedule = PageRect.Empty;
        PageRect controlDiagram = PageRect.Empty;

        bool hasControlSchedule = template.ShowControlSchedule && controlCount > 0;
        double controlScheduleHeight = hasControlSchedule ? TableHeight(template, controlCount) : 0;

        if (template.TitleBlock == TitleBlockPlacement.RightColumn)
        {
            // The title column is capped at 45% of the content width. For example, a 150 mm
            // template width on 250 mm of content gives 112.5 mm.
            double width = Math.Min(template.TitleBlockWidthMillimetres, remaining.Width * 0.45);
            (PageRect main, PageRect titleColumn) = remaining.SplitRight(width);
            remaining = main.Inset(0, 0, GutterMillimetres, 0);

            double titleHeight = TitleBlockHeight(template);
            double coordinateHeight = template.ShowCoordinateTable ? TableHeight(template, pointCount) : 0;
            double bearingHeight = template.ShowBearingDistanceTable ? TableHeight(template, legCount) : 0;

            // The control schedule stacks in the right-hand column under the
            // title block, the coordinate table and the bearings.
            (titleBlock, coordinateTable, bearingTable, controlSchedule) =
                StackColumn(titleColumn, titleHeight, coordinateHeight, bearingHeight, controlScheduleHeight);
        }
        else if (template.TitleBlock == TitleBlockPlacement.BottomStrip)
        {
            // The bottom strip is capped at 40% of the remaining height, which leaves the drawing
            // at least 60% before the gutter.
            double height = Math.Min(template.TitleBlockHeightMillimetres, remaining.Height * 0.4);
            (PageRect area, PageRect titleStrip) = remaining.SplitBottom(height);
            remaining = area.Inset(0, 0, 0, GutterMillimetres);
            titleBlock = titleStrip;

            // The tables and the control schedule go in a column on the right.
            if (template.ShowCoordinateTable || template.ShowBearingDistanceTable || hasControlSchedule)
            {
                // In this branch the sidebar reuses the title-block width setting, capped at 40%
                // of the width.
                double sidebarWidth = Math.Min(template.TitleBlockWidthMillimetres, remaining.Width * 0.4);
                (PageRect main, PageRect sidebar) = remaining.SplitRight(sidebarWidth);
                remaining = main.Inset(0, 0, GutterMillimetres, 0);

                double coordinateHeight = template.ShowCoordinateTable ? TableHeight(template, pointCount) : 0;
                double bearingHeight = template.ShowBearingDistanceTable ? TableHeight(template, legCount) : 0;

                (_, coordinateTable, bearingTable, controlSchedule) =
                    StackColumn(sidebar, 0, coordinateHeight, bearingHeight, controlScheduleHeight);
            }
        }
        else
        {
            // No title block at all — tables and the control schedule (if any were asked for) still show,
            // in a column on the right.
            bool hasLaterBlock = template.ShowCoordinateTable || template.ShowBearingDistanceTable || hasControlSchedule;
            if (hasLaterBlock)
            {
                double sidebarWidth = Math.Min(template.TitleBlockWidthMillimetres, remaining.Width * 0.4);
                (PageRect main, PageRect sidebar) = remaining.SplitRight(sidebarWidth);
                remaining = main.Inset(0, 0, GutterMillimetres, 0);

                double coordinateHeight = template.ShowCoordinateTable ? TableHeight(template, pointCount) : 0;
                double bearingHeight = template.ShowBearingDistanceTable ? TableHeight(template, legCount) : 0;

                (_, coordinateTable, bearingTable, controlSchedule) =
                    StackColumn(sidebar, 0, coordinateHeight, bearingHeight, controlScheduleHeight);
            }
        }

        // The control-point diagram sits at the bottom of the drawing area, below the scale bar's strip.
        if (template.ShowControlDiagram && controlCount > 0 && remaining.Height > template.ControlDiagramHeightMillimetres * 2.4)
        {
            (PageRect mapArea, PageRect diagramStrip) = remaining.SplitBottom(template.ControlDiagramHeightMillimetres);
            remaining = mapArea.Inset(0, 0, 0, GutterMillimetres);
            controlDiagram = diagramStrip;
        }

        // Reserve the scale bar's own strip at the bottom of whatever remains.
        PageRect scaleBar = PageRect.Empty;
        // The bar is reserved only if the remaining room is more than three strips tall. At a
        // furniture factor of 1, that is more than 36 mm.
        if (template.ShowScaleBar && remaining.Height > ScaleBarHeightMillimetres * furnitureScale * 3)
        {
            (PageRect area, PageRect strip) = remaining.SplitBottom(ScaleBarHeightMillimetres * furnitureScale);
            remaining = area;
            scaleBar = strip;
        }

        // The rule: choose the round scale that fits the survey inside the drawing region, or describe a
        // manual override. The survey is put at the middle of what's left over from the annotation blocks,
        // with the north arrow in the template's corner.
        PageRect drawing = remaining;
        // A manual scale is taken as given and only described. It is never rounded or replaced,
        // even when the survey does not fit.
        ScaleChoice choice = scaleOverride is { } manual
            ? DescribeOverride(manual, extent, drawing)
            : ScaleEngine.Choose(new ScaleRequest(extent, drawing, template.CandidateScales.Count > 0 ? template.CandidateScales : null, template.BreathingSpace));
        // With no context extent, the survey is centred on its own centre.
        PlanProjection projection = new(choice.Scale, drawing, ComposeCentre(choice.Scale, drawing, extent, null));
        PageRect geometryExtent = projection.PageExtentOf(extent);
        PageRect northArrow = PlaceNorthArrow(template, drawing);

        return new PlanLayout
        {
            Template = template,
            Paper = paper,
            Orientation = orientation,
            Page = page,
            FrameOuter = frameOuter,
            FrameInner = frameInner,
            Content = content,
            Drawing = drawing,
            TitleBlock = titleBlock,
            CoordinateTable = coordinateTable,
            BearingTable = bearingTable,
            ControlSchedule = controlSchedule,
            ControlDiagram = controlDiagram,
            NorthArrow = northArrow,
            ScaleBar = scaleBar,
            Projection = projection,
            Scale = choice,
            GeometryExtent = geometryExtent,
        };
    }

    /// <summary>
    /// For example, 5 fields with 5 mm rows need 5 × 5 × 1.8 + 12 = 57 mm. The template height wins
    /// if it is larger.
    /// </summary>
    private static double TitleBlockHeight(SurveyPlanTemplate template) =>
        Math.Max(template.TitleBlockHeightMillimetres, template.TitleBlockFields.Count * template.TableRowHeightMillimetres * 1.8 + ScaleBarHeightMillimetres);

    private static DalveDex.Geometry.Coordinate ComposeCentre(PlanScale scale, PageRect fit, BoundingBox survey, BoundingBox? context)
    {
        DalveDex.Geometry.Coordinate surveyCentre = survey.Centre;
        if (context is not { } wide || !fit.IsUsable)
        {
            return surveyCentre;
        }

        // Ground a millimetre of the plan occupies at this scale; the geometry may only move off centre into
        // the drawing region's spare room.
        double groundPerPage = scale.PageToGround(1);
        // The spare room is half the slack on each side, less a 6 mm pad. For example, a 200 mm
        // region and a 100 m survey at 1:1000 (100 mm) give 100 − 50 − 6 = 44 mm.
        double deadSpaceX = Math.Max(0, (fit.Width / 2) - (scale.GroundToPage(survey.Width) / 2) - 6);
        double deadSpaceY = Math.Max(0, (fit.Height / 2) - (scale.GroundToPage(survey.Height) / 2) - 6);

        DalveDex.Geometry.Coordinate groupCentre = survey.Union(wide).Centre;
        // The shift toward the group centre is clamped to that spare room, so the survey itself
        // never leaves the drawing region.
        double offsetX = Math.Clamp((surveyCentre.Easting - groupCentre.Easting) / groundPerPage, -deadSpaceX, deadSpaceX);
        // The northing offset is negated here and subtracted back below. Both axes therefore end
        // up moving toward the group centre.
        double offsetY = Math.Clamp(-(surveyCentre.Northing - groupCentre.Northing) / groundPerPage, -deadSpaceY, deadSpaceY);

        // PlanProjection maps Eastings to horizontal page position and Northings to vertical page position.
        return new DalveDex.Geometry.Coordinate(surveyCentre.Easting - (offsetX * groundPerPage), surveyCentre.Northing + (offsetY * groundPerPage));
    }

    /// <summary>
    /// Stacks the right-hand column down from the top: title block first, then the coordinate table, bearings and
    /// the control schedule, in that order. The title block takes at most
    /// <see cref="TitleBlockShareOfColumn"/> of the room; the other blocks shrink in proportion to share the rest.
    /// Empty blocks are skipped and the rest are separated by a 4mm gap.
    /// </summary>
    private static (PageRect TitleBlock, PageRect CoordinateTable, PageRect BearingTable, PageRect ControlSchedule) StackColumn(
        PageRect column, double titleHeight, double coordinateHeight, double bearingHeight, double controlHeight)
    {
        double[] heights = [titleHeight, coordinateHeight, bearingHeight, controlHeight];

        // Only blocks that are present count toward the 4 mm gaps. Four blocks need three gaps, or
        // 12 mm.
        int blockCount = heights.Count(h => h > 0);
        double gaps = Math.Max(0, GutterMillimetres * (blockCount - 1));
        double available = Math.Max(0, column.Height - gaps);
        // For example, in a 200 mm column with four blocks there is 188 mm available. The title
        // block is capped at 103.4 mm, which leaves 84.6 mm for the tables.
        heights[0] = Math.Min(heights[0], available * TitleBlockShareOfColumn);
        double tableRoom = Math.Max(0, available - heights[0]);
        double tableHeight = heights[1] + heights[2] + heights[3];
        // The tables shrink only when they overflow. The zero check keeps the division defined
        // when no table is present.
        if (tableHeight > tableRoom && tableHeight > 0)
        {
            // All three tables scale by the same factor, so their relative sizes are kept. For
            // example, 120 mm of tables in 84.6 mm scales by about 0.705.
            double shrink = tableRoom / tableHeight;
            for (int i = 1; i < heights.Length; i++)
            {
                heights[i] *= shrink;
            }
        }

        PageRect[] blocks = [PageRect.Empty, PageRect.Empty, PageRect.Empty, PageRect.Empty];
        PageRect remaining = column;
        bool first = true;

        for (int i = 0; i < heights.Length; i++)
        {
            if (heights[i] <= 0)
            {
                continue;
            }

            // A gap is inserted only between placed blocks, never above the first one.
            if (!first)
            {
                remaining = remaining.Inset(0, GutterMillimetres, 0, 0);
            }

            (blocks[i], remaining) = remaining.SplitTop(heights[i]);
            first = false;
        }

        return (blocks[0], blocks[1], blocks[2], blocks[3]);
    }

    private static PageRect PlaceNorthArrow(SurveyPlanTemplate template, PageRect drawing)
    {
        if (template.NorthArrow == NorthArrowPlacement.None || !drawing.IsUsable)
        {
            return PageRect.Empty;
        }

        // The arrow is at most 30% of the drawing height. Its width reuses the 0.55 share as its
        // width-to-height ratio.
        double size = Math.Min(template.NorthArrowHeightMillimetres, drawing.Height * 0.3);
        double width = size * TitleBlockShareOfColumn;

        // Any placement not listed, top right included, goes in the top-right corner, inset 5 mm.
        return template.NorthArrow switch
        {
            NorthArrowPlacement.TopLeft => new PageRect(drawing.X + 5, drawing.Y + 5, width, size),
            NorthArrowPlacement.BottomRight => new PageRect(drawing.Right - 5 - width, drawing.Bottom - 5 - size, width, size),
            NorthArrowPlacement.BottomLeft => new PageRect(drawing.X + 5, drawing.Bottom - 5 - size, width, size),
            _ => new PageRect(drawing.Right - 5 - width, drawing.Y + 5, width, size),
        };
    }

    /// <summary>
    /// Zero rows still reserve one row. Two more rows and 4 mm are added, so 10 rows at 5 mm give
    /// (10 + 2) × 5 + 4 = 64 mm.
    /// </summary>
    private static double TableHeight(SurveyPlanTemplate template, int rowCount) =>
        ((Math.Max(rowCount, 1) + 2) * template.TableRowHeightMillimetres) + 4;

    private static ScaleChoice DescribeOverride(PlanScale scale, BoundingBox extent, PageRect drawing)
    {
        // This is the larger of the two page-to-region ratios, so a value above 1 means the survey
        // overflows on at least one axis. An unusable region reports 0.
        double fill = drawing.IsUsable
            ? Math.Max(scale.GroundToPage(extent.Width) / drawing.Width, scale.GroundToPage(extent.Height) / drawing.Height)
            : 0;
        bool fits = ScaleEngine.Fits(scale, extent, drawing, 0);

        return new ScaleChoice(
            scale,
            PlanScale.StandardDenominators.Contains((int)scale.Denominator),
            fill,
            fits ? $"{scale} was set manually." : $"{scale} was set manually, but the survey does not fit the drawing area at that scale.");
    }
}
