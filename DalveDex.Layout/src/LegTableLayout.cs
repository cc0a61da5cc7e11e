using DalveDex.Layout.Templates;
using DalveDex.Rendering;

namespace DalveDex.Layout;

/// <summary>A bearing-and-distance table and the reference-coordinate label, placed on the sheet.</summary>
public sealed record LegTableGeometry(
    PageRect Table, PageRect DefaultTable,
    IReadOnlyList<string> Headings, IReadOnlyList<string[]> Rows,
    IReadOnlyList<double> ColumnWidths,
    double TextHeight, double RowHeight, int RowsPerBlock, int BlockCount, double BlockGap,
    PageRect Reference, string ReferenceText, string Overlaps)
{
    /// <summary>Whether there is a table to draw.</summary>
    public bool HasTable => Table.IsUsable;

    /// <summary>Whether there is a reference-coordinate label to draw.</summary>
    public bool HasReference => Reference.IsUsable;

    /// <summary>The width of one block.</summary>
    public double BlockWidth => ColumnWidths.Sum();
}

/// <summary>Computes where the bearing-and-distance table and the reference-coordinate label go.</summary>
public static class LegTableLayout
{
    /// <summary>The FROM / TO / BEARING / DISTANCE headings that head each block of the table.</summary>
    public static readonly IReadOnlyList<string> Headings = ["FROM", "TO", "BEARING", "DISTANCE"];

    /// <summary>
    /// Candidate spots are tried on a 4 mm grid, so a chosen spot can sit up to 4 mm short of a
    /// tighter fit.
    /// </summary>
    private const double SearchStep = 4;
    /// <summary>
    /// Space kept between a box and the frame edge, and the default growth of each obstacle.
    /// </summary>
    private const double Clearance = 2;

    /// <summary>
    /// The default text height: the page's shorter side over 95, clamped to 2.2–4.5 and rounded to two places.
    /// </summary>
    public static double DefaultTextHeight(PageRect page)
    {
        // On a 420 mm by 297 mm sheet, 297 / 95 gives 3.13 mm; a 148 mm side gives 1.56, clamped
        // up to 2.2.
        return Math.Round(Math.Clamp(Math.Min(page.Width, page.Height) / 95d, 2.2, 4.5), 2);
    }

    /// <summary>
    /// The legs table and the reference-coordinate label, or <see langword="null"/> when the survey has neither to show. A placeholder box the
    /// template gives for the table wins; otherwise each is set in the spot of least overlap, reporting what it stands over if there is any.
    /// </summary>
    public static LegTableGeometry? Compute(PlanLayout layout, PlanSurveyContent survey)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(survey);
        var drafting = layout.Drafting;
        if (drafting is null)
        {
            return null;
        }

        var template = drafting.SheetTemplate;
        // A declared box only places the table; overlap is still computed first, so a report is
        // produced even when the box wins.
        var templatedBox = template?.PlaceholderOn(TemplateEntityKind.BearingDistanceTable, layout.Page);
        // A template placeholder forces the table even when the leg display setting would hide it.
        var showTable = survey.Legs.Count > 0
            && (templatedBox.HasValue || drafting.LegDisplay is PlanLegDisplay.Table or PlanLegDisplay.Both);
        var showReference = drafting.ShowReferenceCoordinate && survey.Coordinates.Count > 0;
        if (!showTable && !showReference)
        {
            return null;
        }

        // An unset or non-positive size takes the page's default.
        var textHeight = drafting.LegTableTextHeightMillimetres is > 0 and var set ? set : DefaultTextHeight(layout.Page);
        var rowHeight = textHeight * 1.9;
        var padding = textHeight * 0.7;

        // What the table and the label must not be set over.
        var frame = layout.FrameInner.IsUsable ? layout.FrameInner : layout.Page;
        var obstacles = Obstacles(layout, survey);

        PageRect table = PageRect.Empty, defaultTable = PageRect.Empty;
        double[] widths = [];
        int rowsPerBlock = 0, blockCount = 0;
        var blockGap = textHeight * 1.5;
        var overlaps = string.Empty;
        string[][] rows = [];
        if (showTable)
        {
            // Each row keeps the Headings order, so column c of a row matches Headings[c].
            rows = [.. survey.Legs.Select(l => new[] { l.From, l.To, l.Bearing, l.Distance })];

            // Columns as wide as their widest entry, the header included.
            widths = new double[Headings.Count];
            for (var c = 0; c < widths.Length; c++)
            {
                // The heading gets 10 % extra width over its estimate; entries do not.
                var column = PlanAnnotationLayout.ApproximateWidth(Headings[c], textHeight) * 1.1;
                foreach (var row in rows)
                {
                    column = Math.Max(column, PlanAnnotationLayout.ApproximateWidth(row[c], textHeight));
                }

                widths[c] = column + (2 * padding);
            }

            // Rows per block to fit 55 % of the frame's height, but at least four rows' worth.
            var availableHeight = Math.Max(rowHeight * 4, frame.Height * 0.55);
            // One row of the available height is kept for the heading row. With 10 rows and room
            // for 6, blocks hold 6 rows and blockCount is 2.
            rowsPerBlock = Math.Max(1, Math.Min(rows.Length, (int)Math.Floor((availableHeight - rowHeight) / rowHeight)));
            blockCount = (int)Math.Ceiling(rows.Length / (double)rowsPerBlock);

            // No more blocks side by side than fit the frame's width.
            var blockWidth = widths.Sum();
            // Each block after the first costs its width plus one gap, so the gap is added to the
            // frame to count n blocks against n gaps. Never less than one block, even if that
            // overflows.
            var perRow = Math.Max(1, Math.Floor((frame.Width + blockGap) / (blockWidth + blockGap)));
            // Too many blocks for the width: the block count is capped and the rows are spread
            // deeper, which can run past the 55 % height target.
            if (blockCount > perRow)
            {
                blockCount = (int)perRow;
                rowsPerBlock = (int)Math.Ceiling(rows.Length / (double)blockCount);
            }

            // Width of all blocks plus the gaps between them; with one block there is no gap.
            var needed = (blockCount * blockWidth) + ((blockCount - 1) * blockGap);
            // The extra row is the heading row each block carries.
            var neededHeight = rowHeight * (1 + rowsPerBlock);

            var placement = FreeSpot(frame, needed, neededHeight, obstacles, layout);
            defaultTable = placement.Spot;
            overlaps = placement.Overlaps;
            if (templatedBox is { } declared)
            {
                // A box the template gives places the table at its corner; a box too small for the table is reported.
                defaultTable = new PageRect(declared.X, declared.Y, needed, neededHeight);
                var fits = needed <= declared.Width && neededHeight <= declared.Height;
                if (!fits)
                {
                    overlaps = "the template's bearing/distance table box";
                }
            }

            // The user's nudge is applied after placement and clamped to the frame, so it can move
            // the table onto obstacles without this being reported.
            table = Place(defaultTable, drafting.LegTableOffsetXMillimetres, drafting.LegTableOffsetYMillimetres, frame);
        }

        var referenceBox = PageRect.Empty;
        var referenceText = string.Empty;
        if (showReference)
        {
            // An out-of-range index is clamped to the first or last coordinate instead of
            // throwing.
            var point = survey.Coordinates[Math.Clamp(drafting.ReferenceCoordinatePointIndex, 0, survey.Coordinates.Count - 1)];
            // The values are joined with the current culture's formatting.
            referenceText = point.PointId + ": " + point.Northing + " mN, " + point.Easting + " mE";
            var referenceWidth = PlanAnnotationLayout.ApproximateWidth(referenceText, textHeight) + (2 * padding);
            var referenceHeight = textHeight * 1.8;
            if (showTable)
            {
                // Next to the table, either where it was finally placed or at its default spot.
                var belowTable = drafting.ReferenceFollowsTable ? table : defaultTable;
                // The label goes below the table in page terms, at a smaller Y, with a gap of half
                // the text height.
                referenceBox = new PageRect(
                    belowTable.X,
                    belowTable.Y - referenceHeight - (textHeight * 0.5),
                    referenceWidth,
                    referenceHeight);
                // If it would fall within the frame's clearance, it is moved to the table's other
                // edge instead.
                if (referenceBox.Y < frame.Y + Clearance)
                {
                    // No room on that side of the table within the frame — on its other side instead.
                    referenceBox = new PageRect(belowTable.X, belowTable.Bottom + (textHeight * 0.5), referenceWidth, referenceHeight);
                }
            }
            else
            {
                // With no table, the label is placed on its own; its overlap report is discarded.
                referenceBox = FreeSpot(frame, referenceWidth, referenceHeight, obstacles, layout).Spot;
            }

            referenceBox = Place(
                referenceBox, drafting.ReferenceCoordinateOffsetXMillimetres, drafting.ReferenceCoordinateOffsetYMillimetres, frame);
        }

        return new LegTableGeometry(
            table, defaultTable, Headings, rows, widths, textHeight, rowHeight, rowsPerBlock, blockCount, blockGap,
            referenceBox, referenceText, overlaps);
    }

    /// <summary>The page rectangles the schedules must not overprint: the spots already held by the title block's band, the legend's band, and so on.</summary>
    public static List<PageRect> Obstacles(PlanLayout layout, PlanSurveyContent survey)
    {
        var obstacles = new List<PageRect>();
        // Every obstacle is grown by Clearance on all sides unless another margin is given;
        // unusable rectangles are skipped.
        void Add(PageRect r, double grow = Clearance)
        {
            if (r.IsUsable)
            {
                obstacles.Add(new PageRect(r.X - grow, r.Y - grow, r.Width + (2 * grow), r.Height + (2 * grow)));
            }
        }

        // The parcel, grown by a margin that allows for its annotation text.
        Add(layout.GeometryExtent, 6 + layout.AnnotationTextHeight);

        // The page's furniture and the other schedules.
        Add(layout.TitleBlock);
        Add(layout.HeaderTop);
        Add(layout.HeaderBottom);
        Add(layout.ScaleBar);
        Add(PlanAnnotationLayout.NorthArrow(layout, survey));
        Add(layout.CoordinateTable);
        Add(layout.BearingTable);
        Add(layout.ControlSchedule);
        Add(layout.ControlDiagram);
        Add(layout.KeyPlan);

        // The coordinate tie's own text box, where it has one, and the template's fixed regions.
        if (layout.Template.ShowCoordinateTie && layout.Template.Composition == PlanComposition.ChartingHeader)
        {
            var tie = PlanAnnotationLayout.CoordinateTie(layout, survey);
            if (tie is not null)
            {
                Add(PlanAnnotationLayout.TieTextBox(layout, tie));
            }
        }

        if (layout.Drafting?.SheetTemplate is { } template)
        {
            foreach (var region in template.Regions.Where(r => r.IsFixed))
            {
                Add(template.ToPage(region, layout.Page));
            }
        }

        return obstacles;
    }

    /// <summary>The candidate spot for a <paramref name="width"/> by <paramref name="height"/> box that overlaps the fewest obstacles.</summary>
    private static (PageRect Spot, string Overlaps) FreeSpot(
        PageRect frame, double width, double height, List<PageRect> obstacles, PlanLayout layout)
    {
        var minLeft = frame.X + Clearance;
        var maxLeft = frame.Right - Clearance - width;
        var minBottom = frame.Y + Clearance;
        var maxBottom = frame.Bottom - Clearance - height;
        // If the box cannot fit inside the clearance margins on either axis, no search is run.
        if (maxLeft < minLeft || maxBottom < minBottom)
        {
            // The frame is too small for the box: it goes at the frame's corner and is reported as such.
            return (new PageRect(minLeft, minBottom, width, height), "the sheet is too small for it");
        }

        // The search starts at the largest Y and smallest X. That corner is kept when every
        // candidate overlaps equally.
        var best = new PageRect(minLeft, maxBottom, width, height);
        var bestOverlap = double.MaxValue;
        var bestDrift = double.MaxValue;
        // The 1e-9 slack keeps the final grid line when floating-point steps land just past the
        // bound.
        for (var y = maxBottom; y >= minBottom - 1e-9; y -= SearchStep)
        {
            for (var x = minLeft; x <= maxLeft + 1e-9; x += SearchStep)
            {
                var candidate = new PageRect(x, y, width, height);
                // Overlaps add up by area, so a spot over two obstacles can beat one that clips a
                // single large one.
                var overlap = obstacles.Sum(o => OverlapArea(candidate, o));
                // The least overlap wins; among equals, the one nearest the starting corner.
                var drift = Math.Abs(x - minLeft) + Math.Abs(y - maxBottom);
                // Overlaps within 1e-6 count as equal, and then the smaller Manhattan distance
                // from the start wins.
                if (overlap < bestOverlap - 1e-6 || (Math.Abs(overlap - bestOverlap) <= 1e-6 && drift < bestDrift))
                {
                    best = candidate;
                    bestOverlap = overlap;
                    bestDrift = drift;
                }
            }
        }

        var overlaps = bestOverlap <= 1e-6 ? string.Empty : Name(best, obstacles, layout);
        return (best, overlaps);
    }

    /// <summary>What a table that cannot be set clear of everything stands over, most telling first.</summary>
    private static string Name(PageRect spot, List<PageRect> obstacles, PlanLayout layout)
    {
        // The first match in this order is reported. These boxes are tested without the clearance
        // growth, so a spot may fall through to the generic answer.
        IEnumerable<(string Name, PageRect Box)> named =
        [
            ("the parcel", layout.GeometryExtent),
            ("the title block", layout.TitleBlock),
            ("the heading", layout.HeaderTop),
            ("the scale bar", layout.ScaleBar),
            ("the north arrow", layout.NorthArrow),
            ("another schedule", layout.CoordinateTable),
        ];
        foreach (var (name, box) in named)
        {
            if (box.IsUsable && spot.Intersects(box))
            {
                return name;
            }
        }

        // Empty only if the spot touches no grown obstacle either.
        return obstacles.Any(spot.Intersects) ? "other plan objects" : string.Empty;
    }

    /// <summary>The area two overlapping rectangles share, zero where they don't overlap.</summary>
    private static double OverlapArea(PageRect a, PageRect b)
    {
        var width = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X);
        var height = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y);
        return width > 0 && height > 0 ? width * height : 0;
    }

    /// <summary>The spot offset by the user's nudge, and clamped so it stays within the frame.</summary>
    private static PageRect Place(PageRect spot, double deltaX, double deltaY, PageRect frame)
    {
        var x = spot.X + (double.IsFinite(deltaX) ? deltaX : 0);
        var y = spot.Y + (double.IsFinite(deltaY) ? deltaY : 0);
        // The upper bound never drops below the frame edge, so a box wider than the frame is
        // pinned at its left side.
        x = Math.Clamp(x, frame.X, Math.Max(frame.X, frame.Right - spot.Width));
        y = Math.Clamp(y, frame.Y, Math.Max(frame.Y, frame.Bottom - spot.Height));
        return new PageRect(x, y, spot.Width, spot.Height);
    }
}
