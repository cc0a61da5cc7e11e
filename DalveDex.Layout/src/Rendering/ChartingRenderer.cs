/*
 * Draws the charting parts of a survey plan onto an `IDrawingSurface`: header text, a checkered
 * scale bar, leg annotations, square beacons, feature polylines with road labels, a coordinate tie
 * and a coordinate schedule. Each public drawing method reads the shared `PlanLayout` for
 * template, scale and page regions, and converts page millimetres to screen units through the
 * supplied `PageTransform`. Several methods set the same control-plan test: in Control mode or on
 * a key plan sheet, template colours are ignored in favour of fixed inks. Drawing goes onto named
 * surface layers opened and disposed around each element.
 */
namespace DalveDex.Layout.Rendering;

using DalveDex.CAD;
using DalveDex.Core.Styling;
using DalveDex.Geometry;
using DalveDex.Rendering;
using System.Globalization;

/// <summary>
/// Draws survey-plan charting elements onto a drawing surface.
/// </summary>
internal static class ChartingRenderer
{
    /// <summary>
    /// Turns a template colour string into a colour; blank or whitespace input and strings that
    /// `RgbaColor.Parse` rejects with `FormatException` both yield the fallback, while any other
    /// exception from the parser still propagates.
    /// </summary>
    internal static RgbaColor Colour(string hex, RgbaColor fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return fallback;
        }

        try
        {
            return RgbaColor.Parse(hex);
        }
        catch (FormatException)
        {
            return fallback;
        }
    }

    internal static void DrawHeader(
        IDrawingSurface surface,
        PlanLayout layout,
        PlanSurveyContent survey,
        TitleBlockContent content,
        PageTransform transform)
    {
        SurveyPlanTemplate t = layout.Template;
        // A Control-mode plan or a key plan sheet draws header text in the fixed ink and area
        // lines in their own fixed ink unless the template sets an area colour; otherwise the
        // template text colour applies.
        bool isControlPlan = layout.Drafting?.PlanMode == SurveyPlanMode.Control
            || t.Composition == PlanComposition.KeyPlanSheet;
        RgbaColor baseInk = isControlPlan
            ? RgbaColor.Parse("#111111")
            : Colour(t.TextColour, RgbaColor.Parse("#111111"));
        RgbaColor areaInk = Colour(
            t.AreaColour,
            isControlPlan ? RgbaColor.Parse("#E00000") : baseInk);
        RgbaColor blueInk = RgbaColor.Parse("#1414E6");

        // Resolves placeholder names for header lines: "Area" comes from the survey, "Scale" is
        // built from the scale denominator (500 gives "1 : 500", 1250.5 gives "1 : 1250.5"), and
        // every other name is looked up in the title block content.
        string Field(string field) => field switch
        {
            "Area" => survey.AreaText,
            "Scale" => string.Create(
                CultureInfo.InvariantCulture,
                $"1 : {layout.Scale.Scale.Denominator:0.##}"),
            _ => content.Get(field)
        };

        // Each header line advances by 1.9 heading heights, so a 3 mm heading gives 5.7 mm line
        // spacing.
        double lineHeight = t.HeadingHeightMillimetres * 1.9;
        void Lines(PageRect region, IReadOnlyList<string> lines)
        {
            double y = region.Y;
            foreach (string line in lines)
            {
                // A line that resolves to null is skipped without advancing y, so it leaves no
                // blank gap in the stack.
                string? text = PlanHeaderText.Resolve(line, Field);
                if (text is null)
                {
                    continue;
                }

                string body = layout.Cased(text);
                // Area lines take the area colour; owner lines are bold
                // and drawn larger.
                bool area = line.Contains("{Area}", StringComparison.Ordinal);
                bool owner = line.Contains("{Owner}", StringComparison.Ordinal);
                bool scale = line.Contains("{Scale}", StringComparison.Ordinal);
                bool origin = line.Contains("{Origin}", StringComparison.Ordinal);
                // When a line holds several placeholders the first match in this order wins, so a
                // line with both {Area} and {Owner} takes the Area role.
                PlanFontRole role = area ? PlanFontRole.Area
                    : owner ? PlanFontRole.Owner
                    : origin ? PlanFontRole.Origin
                    : scale ? PlanFontRole.Scale
                    : PlanFontRole.Header;
                RgbaColor ink = area
                    ? areaInk
                    : (origin || role == PlanFontRole.Origin)
                        ? (isControlPlan ? blueInk : baseInk)
                        : baseInk;
                double height = t.HeadingHeightMillimetres * (owner ? 1.2 : 1.0);
                TextStyle style = layout.Styled(role, new TextStyle(
                    ink, transform.ToPixels(height), TextAnchor.Centre,
                    owner)) with { Underline = t.UnderlineHeader };
                // The baseline sits 72% of the way down the line slot, centred across the region.
                PagePoint baseline = new(
                    region.Centre.X,
                    y + (lineHeight * 0.72));
                surface.DrawText(transform.ToScreen(baseline), body, style);
                y += lineHeight;
            }
        }

        // The top and bottom header regions are laid out independently, each starting from its own
        // region top.
        Lines(layout.HeaderTop, t.HeaderLines);
        Lines(layout.HeaderBottom, t.HeaderFooterLines);
    }

    internal static void DrawCheckeredScaleBar(
        IDrawingSurface surface,
        PlanLayout layout,
        PageTransform transform)
    {
        static string FormatMetres(double metres) =>
            metres.ToString("0.##", CultureInfo.InvariantCulture);

        SurveyPlanTemplate t = layout.Template;
        bool isControlPlan = layout.Drafting?.PlanMode == SurveyPlanMode.Control
            || t.Composition == PlanComposition.KeyPlanSheet;
        RgbaColor ink = isControlPlan
            ? RgbaColor.Parse("#111111")
            : Colour(t.TextColour, RgbaColor.Parse("#111111"));
        PageRect box = layout.ScaleBar;
        PlanScale scale = layout.Scale.Scale;
        // The box width divided by 4.2 is converted to ground metres and rounded down to a 1-2-5
        // value, so the four segments take up a little less than the box; for example, 37 m rounds
        // to 20 m, giving labels 10, 0, 20, 40, 60m.
        double segmentMetres = RoundDown(scale.PageToGround(box.Width / 4.2));
        double segmentSpace = scale.GroundToPage(segmentMetres);
        // A zero, negative or non-finite segment width would give a degenerate bar, so nothing is
        // drawn.
        if (segmentSpace <= 0 || !double.IsFinite(segmentSpace))
        {
            return;
        }

        double barWidth = segmentSpace * 4;
        // The bar is centred in the box, and zero sits one segment in from the left edge to leave
        // room for the subdivided segment.
        double left = box.Centre.X - (barWidth / 2);
        double midpoint = left + segmentSpace;
        double barH = t.TextHeightMillimetres * 0.6923076923076923;
        double top = box.Y + (box.Height * 0.45);
        StrokeStyle outline = new(ink, transform.ToPixels(t.RuleWidthMillimetres * 0.8));

        // Fills either the upper or lower half of the bar over the given horizontal span; half of
        // barH is the height of each band.
        void Cell(double x, double w, bool upper)
        {
            PageRect cell = new(x, upper ? top : top + (barH / 2), w, barH / 2);
            (ScreenPoint s, ScreenSize ss) = transform.ToScreen(cell);
            surface.DrawRectangle(s, ss, fill: ink);
        }

        // Each tick runs from just above the bar down to its bottom edge,
        // with its label above the bar.
        void Tick(double x, string text)
        {
            surface.DrawLine(
                transform.ToScreen(new PagePoint(x, top - 0.6)),
                transform.ToScreen(new PagePoint(x, top + barH)),
                outline);
            surface.DrawText(
                transform.ToScreen(new PagePoint(x, top - 0.8)),
                layout.Cased(text),
                layout.Styled(
                    PlanFontRole.Scale,
                    new TextStyle(
                        ink,
                        transform.ToPixels(layout.ScaleTextHeight),
                        TextAnchor.Centre)));
        }

        (ScreenPoint outlineStart, ScreenSize outlineSize) = transform.ToScreen(
            new PageRect(left, top, barWidth, barH));
        // The outline and the mid-height line are drawn first, and the filled cells then supply
        // the checker pattern inside them.
        surface.DrawRectangle(
            outlineStart,
            outlineSize,
            outline,
            null);
        surface.DrawLine(
            transform.ToScreen(new PagePoint(left, top + (barH / 2))),
            transform.ToScreen(new PagePoint(left + barWidth, top + (barH / 2))),
            outline);
        // The segment left of zero is split into two half cells; the three
        // segments right of zero alternate between the upper and lower half.
        Cell(left, segmentSpace / 2, upper: true);
        // The right-hand loop fills upper, lower, upper for cells 0, 1 and 2.
        Cell(left + (segmentSpace / 2), segmentSpace / 2, upper: false);
        for (int cell = 0; cell < 3; cell++)
        {
            Cell(midpoint + (cell * segmentSpace), segmentSpace, cell % 2 == 0);
        }

        // The first tick marks the midpoint of the subdivided segment and is labelled with half a
        // segment length; only the last label carries the "m" unit.
        Tick(left + (segmentSpace / 2), FormatMetres(segmentMetres / 2));
        Tick(midpoint, "0");
        Tick(midpoint + segmentSpace, FormatMetres(segmentMetres));
        Tick(midpoint + (2 * segmentSpace), FormatMetres(segmentMetres * 2));
        Tick(midpoint + (3 * segmentSpace), FormatMetres(segmentMetres * 3) + "m");
    }

    internal static void DrawSplitLegAnnotation(
        IDrawingSurface surface,
        PlanLayout layout,
        PlanSurveyContent survey,
        PageTransform transform)
    {
        // Leaders and leg text share one colour: the fixed ink on control plans and key plan
        // sheets, otherwise the template dimension colour.
        RgbaColor leaderColour = layout.Drafting?.PlanMode == SurveyPlanMode.Control
            || layout.Template.Composition == PlanComposition.KeyPlanSheet
            ? RgbaColor.Parse("#111111")
            : Colour(layout.Template.DimensionColour, RgbaColor.Parse("#111111"));
        double textHeight = transform.ToPixels(layout.AnnotationTextHeight);
        foreach ((PlacedAnnotation item, PlanFontRole role) in
            PlanAnnotationLayout.Compose(layout, survey).Legs)
        {
            // Only legs with leader segments open the DIMENSIONS layer; that layer is disposed at
            // the end of the if block, before the text layer opens.
            if (item.Leader.Count > 0)
            {
                using IDisposable dim = surface.BeginLayer("DIMENSIONS");
                StrokeStyle leaderStyle = new(
                    leaderColour,
                    transform.ToPixels(layout.Template.RuleWidthMillimetres * 0.7));
                foreach ((PagePoint from, PagePoint to) in item.Leader)
                {
                    surface.DrawLine(transform.ToScreen(from), transform.ToScreen(to), leaderStyle);
                }
            }

            using IDisposable layer = surface.BeginLayer(
                role == PlanFontRole.Distance ? "DISTANCES" : "BEARINGS");
            surface.DrawText(
                transform.ToScreen(item.Anchor),
                item.Text,
                layout.Styled(role,
                new TextStyle(
                    leaderColour,
                    textHeight,
                    item.Centred ? TextAnchor.Centre : TextAnchor.Left,
                    RotationRadians: item.RotationRadians)));
        }
    }

    /// <summary>Survey-mark beacon: a square outline, optionally filled,
    /// with a small dot at the station.</summary>
    internal static void DrawSquareBeacon(
        IDrawingSurface surface,
        PageTransform transform,
        PagePoint at,
        RgbaColor ink,
        double ruleMm,
        double side = PlanAnnotationLayout.BeaconSideMillimetres,
        RgbaColor? fill = null)
    {
        (ScreenPoint o, ScreenSize s) = transform.ToScreen(new PageRect(
            at.X - (side / 2), at.Y - (side / 2), side, side));
        // The square is centred on the station, so its corner is offset by half the side on both
        // axes.
        surface.DrawRectangle(
            o,
            s,
            new StrokeStyle(ink, transform.ToPixels(ruleMm)),
            fill);
        // The station dot radius is a fifth of the side, capped at 0.45 page units; a side of 2
        // gives 0.4 and a side of 3 gives 0.45.
        surface.DrawCircle(
            transform.ToScreen(at),
            transform.ToPixels(Math.Min(0.45, side * 0.2)),
            fill: ink);
    }

    internal static void DrawFeatures(
        IDrawingSurface surface,
        PlanLayout layout,
        PlanSurveyContent survey,
        TitleBlockContent titleBlock,
        PageTransform transform)
    {
        SurveyPlanTemplate t = layout.Template;
        bool isControlPlan = layout.Drafting?.PlanMode == SurveyPlanMode.Control
            || t.Composition == PlanComposition.KeyPlanSheet;
        // Outside control plans, feature colour comes from the template's feature colour, and each
        // feature can override it with its own colour.
        RgbaColor featureInk = isControlPlan
            ? RgbaColor.Parse("#111111")
            : Colour(t.FeatureColour, RgbaColor.Parse("#111111"));
        RgbaColor baseInk = isControlPlan
            ? RgbaColor.Parse("#111111")
            : Colour(t.FeatureColour, featureInk);
        PageRect area = layout.Drawing;
        foreach (PlanFeature feature in survey.Features)
        {
            // A feature with fewer than two points has no segment to draw.
            if (feature.Points.Count < 2)
            {
                continue;
            }

            RgbaColor ink = isControlPlan ? featureInk : Colour(feature.Colour, baseInk);
            // A feature without its own line width uses the template rule width.
            double width = feature.LineWidthMillimetres ?? t.RuleWidthMillimetres;
            bool proposed = feature.IsRoad && feature.Status == RoadStatus.Proposed;
            // Proposed roads are dashed; dash and gap lengths are held to at least 0.1 mm so a
            // zero or negative setting cannot yield an empty dash pattern.
            StrokeStyle stroke = !proposed
                ? new StrokeStyle(ink, transform.ToPixels(width))
                : new(
                    ink,
                    transform.ToPixels(width),
                    LineStyle.Dashed,
                    DashPattern:
                    [
                        transform.ToPixels(Math.Max(0.1, feature.DashMillimetres)),
                        transform.ToPixels(Math.Max(0.1, feature.GapMillimetres))
                    ]);
            // Draws the collected screen points as one polyline when there are at least two, then
            // empties the run so the next visible stretch starts fresh.
            void Flush(List<ScreenPoint> run)
            {
                if (run.Count >= 2)
                {
                    surface.DrawPolyline(run.ToArray(), stroke);
                }
                run.Clear();
            }

            using IDisposable layer = surface.BeginLayer(
                feature.IsRoad
                    ? proposed ? "ROADS-PROPOSED" : "ROADS-EXISTING"
                    : "FEATURES");
            // Non-road features with three or more points are drawn closed,
            // including the run back to the first vertex.
            bool closed = !feature.IsRoad && feature.Points.Count >= 3;
            // Every drawn polyline of the feature.
            foreach (IReadOnlyList<DalveDex.Geometry.Coordinate> drawn in feature.DrawnLines)
            {
            List<ScreenPoint> run = [];
            // For a closed feature the extra segment index uses the modulo on the next line to
            // join the last vertex back to the first.
            int parts = closed ? drawn.Count : drawn.Count - 1;
            for (int i = 0; i < parts; i++)
            {
                PagePoint a = layout.Projection.ToPage(drawn[i]);
                // Each segment is clipped separately to the drawing area, so a line leaving and
                // re-entering the area splits into separate polylines.
                PagePoint b = layout.Projection.ToPage(drawn[(i + 1) % drawn.Count]);
                (PagePoint From, PagePoint To)? clipped = PageClip.ClipLine(area, a, b);
                // A segment wholly outside the drawing area ends the current run.
                if (!clipped.HasValue)
                {
                    Flush(run);
                    continue;
                }

                ScreenPoint start = transform.ToScreen(clipped.Value.From);
                // A clipped start that differs from the previous end means the segment re-entered
                // the area, so a new run begins; for A-B inside, B-C leaving, C-D outside and D-E
                // entering, the runs are A, B, C' and D', E.
                if (run.Count == 0 || run[^1] != start)
                {
                    Flush(run);
                    run.Add(start);
                }
                run.Add(transform.ToScreen(clipped.Value.To));
            }
            // Any run still open after the last segment is drawn here.
            Flush(run);
            }
        }

        // Road names run along their line.
        TextStyle roadStyle = layout.Styled(PlanFontRole.Road,
            new TextStyle(
                baseInk,
                transform.ToPixels(layout.AnnotationTextHeight),
                TextAnchor.Centre));
        // Road labels are drawn after all feature lines so they sit above them; the "Street" title
        // block value is passed to the label layout.
        foreach ((PlanFeature feature, RoadLabel label)
            in RoadLayout.Labels(layout, survey, titleBlock.Get("Street")))
        {
            // A label whose anchor lies outside the drawing area is dropped entirely rather than
            // clipped.
            if (!area.Contains(label.Anchor))
            {
                continue;
            }

            using IDisposable layer = surface.BeginLayer(
                feature.IsRoad ? "ROAD-LABELS" : "FEATURES");
            surface.DrawText(
                transform.ToScreen(label.Anchor),
                label.Text,
                roadStyle with
                {
                    Colour = isControlPlan ? baseInk : Colour(feature.Colour, baseInk),
                    RotationRadians = label.RotationRadians
                });
        }
    }

    internal static void DrawCoordinateTie(
        IDrawingSurface surface,
        PlanLayout layout,
        PlanSurveyContent survey,
        PageTransform transform)
    {
        // Nothing is drawn when there are no survey points or the composed annotation layout has
        // no tie.
        if (survey.Points.Count == 0
            || PlanAnnotationLayout.Compose(layout, survey).Tie is not { } tieGeometry)
        {
            return;
        }

        SurveyPlanTemplate t = layout.Template;
        bool isControlPlan = layout.Drafting?.PlanMode == SurveyPlanMode.Control
            || t.Composition == PlanComposition.KeyPlanSheet;
        RgbaColor tieInk = RgbaColor.Parse("#1414E6");
        // On control plans both the tie rays and the coordinate text use the fixed tie ink;
        // otherwise they use the template text colour.
        RgbaColor textInk = isControlPlan
            ? tieInk
            : Colour(t.TextColour, RgbaColor.Parse("#111111"));
        StrokeStyle tieStroke = new(
            textInk,
            transform.ToPixels(t.RuleWidthMillimetres * 0.8));
        foreach ((PagePoint from, PagePoint to) in tieGeometry.Rays)
        {
            surface.DrawLine(
                transform.ToScreen(from),
                transform.ToScreen(to),
                tieStroke);
        }

        // The reference point index is clamped into the point list, so with 5 points an index of 7
        // reads point 4, a negative index reads point 0, and a missing drafting setting reads
        // point 0.
        int referenceIndex = Math.Clamp(
            layout.Drafting?.ReferencePointIndex ?? 0,
            0,
            survey.Points.Count - 1);
        DalveDex.Geometry.Coordinate referenceCoordinate = survey.Points[referenceIndex].Position;
        // Coordinate text is 1.25 annotation heights and never below 2 mm.
        double textHeight = Math.Max(layout.AnnotationTextHeight * 1.25, 2.0);
        TextStyle coordinateStyle = layout.Styled(
            PlanFontRole.Coordinate,
            new TextStyle(
                textInk,
                transform.ToPixels(textHeight),
                RotationRadians: tieGeometry.TextRotation));
        string northing = referenceCoordinate.Northing.ToString("F3", CultureInfo.InvariantCulture) + "mN";
        string easting = referenceCoordinate.Easting.ToString("F3", CultureInfo.InvariantCulture) + "mE";
        // When the tie geometry supplies a separate easting anchor, northing and easting are
        // placed independently, with the easting either level or turned a quarter turn.
        if (tieGeometry.EastingAnchor is { } eastingAnchor)
        {
            surface.DrawText(
                transform.ToScreen(tieGeometry.TextAnchor),
                northing,
                coordinateStyle);
            surface.DrawText(
                transform.ToScreen(eastingAnchor),
                easting,
                tieGeometry.EastingLevel
                    ? coordinateStyle
                    : coordinateStyle with { RotationRadians = Math.PI / 2 });
            return;
        }

        // Along a vertical tie the two lines sit either side of the anchor.
        if (tieGeometry.AlongVertical)
        {
            surface.DrawText(
                transform.ToScreen(new PagePoint(
                    tieGeometry.TextAnchor.X - 0.8,
                    tieGeometry.TextAnchor.Y)),
                northing,
                coordinateStyle);
            surface.DrawText(
                transform.ToScreen(new PagePoint(
                    tieGeometry.TextAnchor.X + 0.8 + textHeight,
                    tieGeometry.TextAnchor.Y)),
                easting,
                coordinateStyle);
            return;
        }

        // Otherwise the easting is offset 1.3 text heights across the text direction from the
        // northing anchor, using the sine and cosine of the tie rotation.
        double along = Math.Cos(tieGeometry.TextRotation);
        double across = Math.Sin(tieGeometry.TextRotation);
        surface.DrawText(
            transform.ToScreen(tieGeometry.TextAnchor),
            northing,
            coordinateStyle);
        surface.DrawText(
            transform.ToScreen(new PagePoint(
                tieGeometry.TextAnchor.X + (across * textHeight * 1.3),
                tieGeometry.TextAnchor.Y + (along * textHeight * 1.3))),
            easting,
            coordinateStyle);
    }

    internal static void DrawCoordinateSchedule(
        IDrawingSurface surface,
        PlanLayout layout,
        PlanSurveyContent survey,
        PageRect box,
        PageTransform transform)
    {
        // An empty point list or an unusable box draws no schedule.
        if (survey.Points.Count == 0 || !box.IsUsable)
        {
            return;
        }

        SurveyPlanTemplate t = layout.Template;
        bool isControlPlan = layout.Drafting?.PlanMode == SurveyPlanMode.Control
            || t.Composition == PlanComposition.KeyPlanSheet;
        RgbaColor ink = isControlPlan
            ? RgbaColor.Parse("#111111")
            : Colour(t.TextColour, RgbaColor.Parse("#111111"));
        RgbaColor blue = RgbaColor.Parse("#1414E6");
        RgbaColor textInk = isControlPlan ? blue : ink;
        StrokeStyle rule = new(
            ink,
            transform.ToPixels(t.RuleWidthMillimetres * 0.7));
        // One extra row holds the column headings, and all rows share the box height equally.
        int rowCount = survey.Points.Count + 1;
        double rowHeight = box.Height / rowCount;
        // Text is 55% of the row height, held between 1.2 and 3.0 mm; a 40 mm box with 9 points
        // gives 4 mm rows and 2.2 mm text.
        double textHeight = Math.Clamp(rowHeight * 0.55, 1.2, 3.0);
        // Column edges sit at 0%, 28%, 64% and 100% of the box width; the station column is the
        // narrowest.
        double[] columns =
        [
            box.X,
            box.X + (box.Width * 0.28),
            box.X + (box.Width * 0.64),
            box.Right
        ];
        (ScreenPoint start, ScreenSize size) = transform.ToScreen(box);
        surface.DrawRectangle(start, size, rule);
        // Only the two inner column dividers are drawn here, since the outer edges come from the
        // box rectangle.
        for (int column = 1; column < 3; column++)
        {
            surface.DrawLine(
                transform.ToScreen(new PagePoint(columns[column], box.Y)),
                transform.ToScreen(new PagePoint(columns[column], box.Bottom)),
                rule);
        }

        TextStyle headerStyle = layout.Styled(
            PlanFontRole.Coordinate,
            new TextStyle(
                ink,
                transform.ToPixels(textHeight),
                TextAnchor.Centre,
                Bold: true));
        TextStyle rowStyle = layout.Styled(
            PlanFontRole.Coordinate,
            new TextStyle(
                textInk,
                transform.ToPixels(textHeight),
                TextAnchor.Centre));
        string[] headers = ["STATION", "EASTING (m)", "NORTHING (m)"];
        for (int row = 0; row < rowCount; row++)
        {
            // y is the bottom edge of the current row.
            double y = box.Y + (rowHeight * (row + 1));
            // The last row's bottom edge coincides with the box outline, so no separator is drawn
            // there.
            if (row + 1 < rowCount)
            {
                surface.DrawLine(
                    transform.ToScreen(new PagePoint(box.X, y)),
                    transform.ToScreen(new PagePoint(box.Right, y)),
                    rule);
            }

            // Row 0 uses the headings; every later row reads survey point row - 1, with easting
            // before northing, each formatted to three decimals.
            string[] values = row == 0
                ? headers
                : [
                    survey.Points[row - 1].Id,
                    survey.Points[row - 1].Position.Easting.ToString("F3", CultureInfo.InvariantCulture),
                    survey.Points[row - 1].Position.Northing.ToString("F3", CultureInfo.InvariantCulture)
                ];
            for (int column = 0; column < 3; column++)
            {
                // Each value is centred between its column edges, with the baseline raised from
                // the row bottom by half the space the text height leaves in the row.
                surface.DrawText(
                    transform.ToScreen(new PagePoint(
                        (columns[column] + columns[column + 1]) / 2,
                        y - ((rowHeight - textHeight) / 2))),
                    values[column],
                    row == 0 ? headerStyle : rowStyle);
            }
        }
    }

    private static bool Inside(PagePoint[] ring, PagePoint p)
    {
        bool inside = false;
        for (int a = 0, b = ring.Length - 1; a < ring.Length; b = a++)
        {
            if ((ring[a].Y > p.Y) != (ring[b].Y > p.Y)
                && p.X < ((ring[b].X - ring[a].X) * (p.Y - ring[a].Y)
                    / (ring[b].Y - ring[a].Y)) + ring[a].X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    // Rounds down to the conventional 1-2-5 scale-bar segments.
    private static double RoundDown(double metres)
    {
        // Non-finite, zero or negative input yields 1, so the caller always gets a positive value
        // to convert back to page units.
        if (!double.IsFinite(metres) || metres <= 0)
        {
            return 1;
        }
        // The power of ten is the decade of the input and the leading digit picks 5, 2 or 1; 37
        // gives 10 and 3.7, so 20, while 0.8 gives 0.1 and 8, so 0.5.
        double power = Math.Pow(10, Math.Floor(Math.Log10(metres)));
        double leading = metres / power;
        return (leading >= 5 ? 5 : leading >= 2 ? 2 : 1) * power;
    }
}
