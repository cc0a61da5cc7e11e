/*
 * Lays a report about a composite of parcels out once and saves it as a multi-page A4 PDF or as
 * single-page PNG previews. Create runs Layout, which feeds a Builder. The Builder keeps a
 * vertical cursor in millimetres and, for each heading, row, table or paragraph, starts a new page
 * when the block would pass 277 mm. It then records a drawing command on the last page's list.
 * RenderPage replays one page's commands onto a real surface and adds the footer, so the text
 * measured during layout and the text drawn later come from the same command sequence.
 */
using System.Globalization;
using DalveDex.Core.Precision;
using DalveDex.Core.Styling;
using DalveDex.Geometry;
using DalveDex.Rendering;
using DalveDex.Rendering.Skia;
using SkiaSharp;

namespace DalveDex.Export.Reports;

/// <summary>
/// A bordered, paged account of a <see cref="SpatialComposite"/>, shown and saved the same way
/// the parcel dossier is: any number of parcels on one drawing sheet, each at its own real
/// position and size, with a summary, one survey block per parcel (area, perimeter, every leg,
/// the centroid and the stated coordinate reference system) and a parcel-to-parcel analysis
/// (centroid distance and bearing, overlap area, and which relation applies). Areas and lengths
/// come from the parcels' own survey calculations, never from the picture.
/// </summary>
public sealed class CompositeReportDocument
{
    /// <summary>
    /// Holds the layout cursor and number settings for one Layout run; composite and the decimal
    /// counts are set by Layout's object initializer, so composite is null until then.
    /// </summary>
    private sealed class Builder(SkiaDrawingSurface measurer, CompositeReportDocument owner, RgbaColor green, RgbaColor lime)
    {
        /// <summary>
        /// Used only to measure text widths while laying out; recorded commands never draw onto it.
        /// </summary>
        public readonly SkiaDrawingSurface measurer = measurer;
        public readonly CompositeReportDocument owner = owner;
        public readonly RgbaColor green = green;
        public readonly RgbaColor lime = lime;
        /// <summary>
        /// Cursor in millimetres from the top of the sheet; every helper advances it after
        /// recording, and recorded commands copy it first because they run later.
        /// </summary>
        public double y;
        /// <summary>
        /// Top of the composite figure, read when the figure command is replayed.
        /// </summary>
        public double figY;
        public SpatialComposite composite = null!;
        public int distanceDecimals;
        public int coordinateDecimals;

        public double Width(string text, double size)
            => measurer.MeasureText(text, new TextStyle(Ink, size));

        /// <summary>
        /// Greedy word wrap: words are added while the joined line still fits, otherwise the line
        /// is closed. Splitting drops empty entries, so runs of spaces collapse and all-space text
        /// gives no lines. A single word wider than the limit still gets a line of its own, since
        /// the width test is skipped while the line is empty. Example: if "a b" fits but "a b c"
        /// does not, the result is ["a b", "c"].
        /// </summary>
        public List<string> WrapLines(string text, double size, double width)
        {
            var lines = new List<string>();
            var current = string.Empty;
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (current.Length > 0 && Width(candidate, size) > width)
                {
                    lines.Add(current);
                    current = word;
                }
                else
                {
                    current = candidate;
                }
            }

            if (current.Length > 0)
            {
                lines.Add(current);
            }

            return lines;
        }

        /// <summary>
        /// Appends to the last page, so NewPage must have run first; Layout calls it before
        /// recording anything else.
        /// </summary>
        public void Ops(Action<ParcelReportDocument.Sheet> a)
            => owner.pages[^1].Add(a);

        /// <summary>
        /// Starts an empty command list and records the page header band above the 24.8 mm rule. It
        /// leaves y alone; the callers set it.
        /// </summary>
        public void NewPage()
        {
            owner.pages.Add([]);
            Ops(s =>
            {
                s.Text(15, 19, "BRIDADEX", 9, green, TextAnchor.Left, true);
                s.Text(195, 19, "COMPOSITE PLAN REPORT", 3.4, Muted, TextAnchor.Right);
                s.Rect(15, 23, 180, 1.2, null, 0, lime);
                s.Line(15, 24.8, 195, 24.8, 0.2, Rule);
            });
        }

        public void Reserve(double height)
        {
            // 277 mm is the lowest content line, which keeps content clear of the footer drawn at
            // 288 mm. After a break the cursor restarts at 36 mm, below the header rule.
            if (y + height > 277)
            {
                NewPage();
                y = 36;
            }
        }

        public void Heading(string text)
        {
            // Asks for 14 mm but advances only 7, so a heading is not placed at the foot of a page
            // with no room for what follows it.
            Reserve(14);
            var t = text;
            // Copied because the command runs at replay time, after y has moved on.
            var at = y;
            Ops(s => s.Text(15, at, t, 4.4, green, TextAnchor.Left, true));
            y += 7;
        }

        /// <summary>
        /// Each row shows a muted label at x 15 and its value wrapped to 118 mm from x 77, at a 4.4
        /// mm line pitch. Rows reserve space one at a time, so a group may split across pages but a
        /// single row does not. Example: a value wrapping to 3 lines reserves 3 × 4.4 + 2.5 = 15.7
        /// mm, draws its rule at ry + 10.7 and moves the cursor 15.0 mm.
        /// </summary>
        public void Rows(IEnumerable<(string Label, string Value)> rows)
        {
            foreach (var (label, value) in rows)
            {
                var lines = WrapLines(value, 3.5, 118);
                Reserve(lines.Count * 4.4 + 2.5);
                var ry = y;
                Ops(s =>
                {
                    s.Text(15, ry, label, 3, Muted);
                    for (var i = 0; i < lines.Count; i++)
                    {
                        s.Text(77, ry + i * 4.4, lines[i], 3.5, Ink);
                    }

                    s.Line(15, ry + (lines.Count - 1) * 4.4 + 1.9, 195, ry + (lines.Count - 1) * 4.4 + 1.9, 0.12, Rule);
                });
                y += lines.Count * 4.4 + 1.8;
            }

            // Gap after the whole group.
            y += 4;
        }

        public void Table(ReportTable t)
        {
            // 26 mm covers the title (6.5), the header (6) and at least two 6 mm rows, so a title
            // is not left alone on a page.
            Reserve(26);
            var title = t.Title;
            var ty = y;
            Ops(s => s.Text(15, ty, title, 3.8, green, TextAnchor.Left, true));
            y += 6.5;

            // A local function so the header can be recorded again at the top of every
            // continuation page; rowY is bound per call.
            void DrawHeader(double rowY) => Ops(s => ParcelReportDocument.DrawRow(s, rowY, t.Widths, t.Header, t.RightAligned, true, false));
            DrawHeader(y);
            y += 6;

            for (var r = 0; r < t.Rows.Count; r++)
            {
                // Uses the same 277 mm limit as Reserve but is checked inline, because a page
                // break here must also repeat the header.
                if (y + 6 > 277)
                {
                    NewPage();
                    y = 36;
                    DrawHeader(y);
                    y += 6;
                }

                var row = t.Rows[r];
                var rowY = y;
                // Odd-indexed rows are shaded, giving alternate banding that restarts at the first
                // data row.
                var shade = r % 2 == 1;
                Ops(s => ParcelReportDocument.DrawRow(s, rowY, t.Widths, row, t.RightAligned, false, shade));
                y += 6;
            }

            y += 7;
        }

        /// <summary>
        /// Wraps to the full 180 mm between the margins. Each line reserves size + 2 mm and
        /// advances size + 1.2 mm, so at size 3.5 each line takes 4.7 mm.
        /// </summary>
        public void Paragraph(string text, double size, RgbaColor colour)
        {
            foreach (var line in WrapLines(text, size, 180))
            {
                Reserve(size + 2);
                var ly = y;
                Ops(s => s.Text(15, ly, line, size, colour));
                y += size + 1.2;
            }

            y += 2;
        }
    }

    /// <summary>
    /// Height in millimetres of the composite drawing; it is reserved whole so the picture is never
    /// split across pages.
    /// </summary>
    private const double FigureHeight = 120;

    private static readonly RgbaColor Ink = RgbaColor.Parse("#1A2430");
    private static readonly RgbaColor Muted = RgbaColor.Parse("#5B6672");
    private static readonly RgbaColor Rule = RgbaColor.Parse("#D5DDD8");
    private static readonly RgbaColor Paper = RgbaColor.Parse("#FFFFFF");

    private readonly SpatialComposite composite;
    private readonly CompositeReportDetails details;
    /// <summary>
    /// One list of recorded drawing commands per page, filled only during Layout.
    /// </summary>
    private readonly List<List<Action<ParcelReportDocument.Sheet>>> pages = [];

    /// <summary>
    /// Private so that instances come only from Create, which always runs Layout before returning.
    /// </summary>
    private CompositeReportDocument(SpatialComposite composite, CompositeReportDetails details)
    {
        this.composite = composite;
        this.details = details;
    }

    /// <summary>The number of pages, so the preview page can offer previous and next.</summary>
    public int PageCount => pages.Count;

    /// <summary>Lays the report out once; every page is then produced by replaying its commands.</summary>
    public static CompositeReportDocument Create(SpatialComposite composite, CompositeReportDetails details)
    {
        ArgumentNullException.ThrowIfNull(composite);
        ArgumentNullException.ThrowIfNull(details);
        var document = new CompositeReportDocument(composite, details);
        // A 1 × 1 bitmap is enough because this surface only measures text; the 210 × 297 size is
        // the A4 sheet in millimetres.
        using var bitmap = new SKBitmap(1, 1);
        using var canvas = new SKCanvas(bitmap);
        using var drawing = new SkiaDrawingSurface(canvas, new ScreenSize(210, 297));
        document.Layout(drawing);
        return document;
    }

    /// <summary>Draws one page into a surface whose coordinates are millimetres.</summary>
    public void RenderPage(int index, IDrawingSurface surface, double pixelsPerMillimetre)
    {
        ArgumentNullException.ThrowIfNull(surface);
        // Recorded commands use millimetre positions; the scale given here is passed to the Sheet
        // together with the surface.
        var sheet = new ParcelReportDocument.Sheet(surface, pixelsPerMillimetre);
        surface.Clear(Paper);
        // The index is not checked here; a value outside 0 to PageCount − 1 fails in the list
        // indexer.
        foreach (var draw in pages[index])
        {
            draw(sheet);
        }

        // The footer is drawn here rather than recorded because the page total is known only once
        // layout has finished.
        sheet.Text(15.0, 288.0, "BRIDADEX Composite Plan Report  ·  " + Or(details.Project), 2.8, Muted, TextAnchor.Left);
        sheet.Text(195.0, 288.0, $"Page {index + 1} of {PageCount}", 2.8, Muted, TextAnchor.Right);
    }

    /// <summary>Writes every page as one bordered multi-page PDF.</summary>
    public void WritePdf(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var metadata = new SKDocumentPdfMetadata
        {
            Title = "Composite Plan Report - " + Or(details.Project),
            Author = details.Surveyor,
            Creator = "BRIDADEX " + details.Version,
            Producer = "BRIDADEX " + details.Version,
            Creation = DateTime.Now,
            RasterDpi = 600,
        };
        // CreatePdf can return null, which is turned into an exception before any page is started.
        using var document = SKDocument.CreatePdf(stream, metadata)
            ?? throw new InvalidOperationException("Skia declined to open a PDF document.");
        // Millimetre-to-PDF-unit factor. Both the page size and the scale handed to RenderPage use
        // it, so the recorded millimetre positions land where intended.
        var unitsPerMillimetre = DalveDex.Layout.PageUnits.PointsPerInch / DalveDex.Layout.PageUnits.MillimetresPerInch;
        for (var p = 0; p < PageCount; p++)
        {
            var canvas = document.BeginPage((float)(210 * unitsPerMillimetre), (float)(297 * unitsPerMillimetre));
            // EndPage runs even if drawing throws, so a page is never left open.
            try
            {
                using var drawing = new SkiaDrawingSurface(canvas, new ScreenSize(210 * unitsPerMillimetre, 297 * unitsPerMillimetre));
                RenderPage(p, drawing, unitsPerMillimetre);
            }
            finally
            {
                document.EndPage();
            }
        }

        // Close finishes the PDF in the stream; the flush then pushes any buffered bytes out.
        document.Close();
        stream.Flush();
    }

    /// <summary>Writes one page of the report as a PNG, for the on-screen preview.</summary>
    public void WritePng(int index, double dotsPerInch, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Example: at 96 dpi, taking 25.4 mm per inch, the scale is about 3.78 pixels per
        // millimetre, giving a 794 × 1123 pixel image after rounding.
        var pixelsPerMillimetre = dotsPerInch / DalveDex.Layout.PageUnits.MillimetresPerInch;
        var width = (int)Math.Round(210 * pixelsPerMillimetre);
        var height = (int)Math.Round(297 * pixelsPerMillimetre);
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException("There was not enough memory for the preview.");
        // The drawing surface is disposed in its own block, so its drawing is finished before the
        // canvas is flushed and snapshotted.
        using (var drawing = new SkiaDrawingSurface(surface.Canvas, new ScreenSize(width, height)))
        {
            RenderPage(index, drawing, pixelsPerMillimetre);
        }

        surface.Canvas.Flush();
        using var image = surface.Snapshot();
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100)!;
        encoded.SaveTo(stream);
    }

    /// <summary>
    /// Null, empty or whitespace-only values become "Not provided"; other values are trimmed.
    /// </summary>
    private static string Or(string v) => string.IsNullOrWhiteSpace(v) ? "Not provided" : v.Trim();

    private static string N(double v, int d) => ParcelData.N(v, d);

    /// <summary>
    /// A missing bearing, as for touching or overlapping pairs, is shown as a dash.
    /// </summary>
    private static string Brg(Bearing? b) => b is null ? "—" : BearingFormatter.ToDms(b.Value, 1, CultureInfo.InvariantCulture);

    private void Layout(SkiaDrawingSurface measurer)
    {
        var b = new Builder(measurer, this, ParcelReportDocument.Green, ParcelReportDocument.Lime)
        {
            composite = composite,
            coordinateDecimals = ParcelData.Rule.Coordinates,
            distanceDecimals = Math.Max(2, ParcelData.Rule.Distances),
        };

        // Computed once and reused by the summary count, both analysis tables and the overlap
        // section.
        var analysis = b.composite.Analyse();
        // The cursor is set before the first page; NewPage does not change it, and the title below
        // sits at fixed positions.
        b.y = 36;
        b.NewPage();
        b.Ops(s =>
        {
            s.Text(15.0, 38.0, "Composite plan report", 7.0, b.green, TextAnchor.Left, true);
            s.Text(15.0, 45.0, "Generated " + details.When.ToString("d MMMM yyyy, HH:mm", CultureInfo.InvariantCulture)
                + "  ·  BRIDADEX " + details.Version, 3.2, Muted, TextAnchor.Left);
        });

        // Moves the cursor below the fixed title and generation lines.
        b.y = 56;
        var crs = ParcelCrs.From(b.composite.CoordinateSystem);
        var extent = b.composite.Extent;
        var area = b.composite.TotalAreaSquareMetres;
        var covered = b.composite.CoveredAreaSquareMetres;
        // Counts pairs, not parcels, so one parcel overlapping two others counts twice.
        var overlaps = analysis.Count(p => p.HasOverlap);
        b.Heading("Summary");
        b.Rows(
        [
            ("Project", Or(details.Project)),
            ("Client", Or(details.Client)),
            ("Surveyor", Or(details.Surveyor)),
            ("Date", details.When.ToString("d MMMM yyyy", CultureInfo.InvariantCulture)),
            ("Total parcels", b.composite.Parcels.Count.ToString(CultureInfo.InvariantCulture)),
            ("Coordinate reference system", b.composite.CoordinateSystem.Length == 0 ? "Not stated" : b.composite.CoordinateSystem + (crs.Code.Length > 0 ? "  (" + crs.Code + ")" : string.Empty)),
            ("Total of the parcel areas", $"{N(area, 2)} m²  ·  {N(area / ParcelData.SquareMetresPerSquareFoot, 2)} ft²  ·  {N(area / 4046.8564224, 4)} acres  ·  {N(area / 10000, 4)} hectares"),
            ("Ground covered (overlaps counted once)", $"{N(covered, 2)} m²  ·  {N(covered / 10000, 4)} hectares"),
            ("Composite extent", $"Easting {N(extent.MinEasting, b.coordinateDecimals)} to {N(extent.MaxEasting, b.coordinateDecimals)};  Northing {N(extent.MinNorthing, b.coordinateDecimals)} to {N(extent.MaxNorthing, b.coordinateDecimals)}  ({N(extent.Width, 2)} m × {N(extent.Height, 2)} m)"),
            ("Parcel pairs with an overlap", overlaps.ToString(CultureInfo.InvariantCulture)),
        ]);

        b.Heading("The composite, each parcel at its real position");
        b.Reserve(FigureHeight);
        b.figY = b.y;
        // This command reads b.figY and b.composite when it is replayed, not when it is recorded. It
        // relies on nothing assigning figY after this point; a second figure would make both draw
        // at the later position.
        b.Ops(s =>
        {
            s.Rect(15, b.figY, 180, FigureHeight, Rule, 0.3);
            b.composite.DrawDrawing(s, 15, b.figY, 180, FigureHeight, 0, 0.8, -1);
        });

        // Steps past the figure, plus an 8 mm gap.
        b.y += FigureHeight + 8;
        // Column widths add up to the 180 mm content width, as in every table here.
        b.Table(new ReportTable("Parcels",
            ["Parcel", "Points", "Area (m²)", "Perimeter (m)"], [60, 25, 50, 45], [false, true, true, true],
            [.. composite.Parcels.Select(p => new[]
            {
                p.Name,
                p.Data.Content.Points.Count.ToString(CultureInfo.InvariantCulture),
                N(p.Data.Content.Area.SquareMetres, Math.Max(2, ParcelData.Rule.Areas)),
                N(p.Data.Content.Perimeter.Metres, b.distanceDecimals),
            })]));

        // The elevation column is shown for every parcel when any point of any parcel has one, so
        // all coordinate tables share the same columns; points without an elevation show a dash.
        var showElevations = composite.Parcels.Any(p => p.Data.Content.Points.Any(q => q.Position.Elevation is not null));
        for (var i = 0; i < composite.Parcels.Count; i++)
        {
            var parcel = composite.Parcels[i];
            var data = parcel.Data;
            var content = data.Content;
            var (areaM2, areaFt2, areaAcres, areaHectares) = data.AreaTexts();
            var extentOfParcel = content.Extent;
            // Taken from the ring with the local shoelace method, not from the survey content.
            var (cx, cy) = Centroid(data.Ring);

            // Asks for 90 mm so that a parcel's block starts on a fresh page when little room is
            // left.
            b.Reserve(90);
            // Avoids repeating the default name: "Parcel 2" stays as it is, while a parcel named
            // "North" at index 1 becomes "Parcel 2 · North".
            b.Heading(parcel.Name == $"Parcel {i + 1}" ? parcel.Name : $"Parcel {i + 1}  ·  {parcel.Name}");
            var summary = new List<(string Label, string Value)>(9)
            {
                ("Points", data.Content.Points.Count.ToString(CultureInfo.InvariantCulture)),
                ("Area", areaM2 + "  ·  " + areaFt2 + "  ·  " + areaAcres + "  ·  " + areaHectares),
                ("Perimeter", N(content.Perimeter.Metres, b.distanceDecimals) + " m  (" + N(content.Perimeter.Metres / 0.3048, 2) + " ft)"),
                ("Coordinate reference system", b.composite.CoordinateSystem.Length == 0 ? "Not stated" : b.composite.CoordinateSystem),
                ("Closure", content.Legs.Count > 0
                    ? $"Closed boundary: {content.Legs[^1].From} joins {content.Legs[^1].To} by a leg of {content.Legs[^1].Distance} ({content.Legs.Count} legs)"
                    : "Not a closed boundary"),
                ("Centroid", "E " + N(cx, b.coordinateDecimals) + "   N " + N(cy, b.coordinateDecimals)),
                ("Easting range", N(extentOfParcel.MinEasting, b.coordinateDecimals) + " to " + N(extentOfParcel.MaxEasting, b.coordinateDecimals)),
                ("Northing range", N(extentOfParcel.MinNorthing, b.coordinateDecimals) + " to " + N(extentOfParcel.MaxNorthing, b.coordinateDecimals)),
                ("Bounding box", N(extentOfParcel.Width, 2) + " m × " + N(extentOfParcel.Height, 2) + " m"),
            };
            if (showElevations)
            {
                var elevations = data.Content.Points.Where(q => q.Position.Elevation is not null).Select(q => q.Position.Elevation!.Value).ToList();
                // This parcel may have no elevations even when others do; the row is then left
                // out.
                if (elevations is { Count: > 0 })
                {
                    summary.Add(("Elevation range", N(elevations.Min(), 3) + " to " + N(elevations.Max(), 3) + " m"));
                }
            }

            b.Rows(summary);

            var rows = new List<string[]>();
            for (var pointIndex = 0; pointIndex < content.Points.Count; pointIndex++)
            {
                var point = content.Points[pointIndex];
                // Leg i runs from point i onward; points beyond the leg count get dashes in both
                // columns.
                string[] leg = pointIndex < content.Legs.Count ? [content.Legs[pointIndex].Bearing, content.Legs[pointIndex].Distance] : ["—", "—"];
                string[] elevation = showElevations ? [point.Position.Elevation is { } e ? N(e, 3) : "—"] : [];
                // The spread puts the optional elevation between northing and bearing, matching
                // the header order.
                rows.Add([point.Id, N(point.Position.Easting, b.coordinateDecimals), N(point.Position.Northing, b.coordinateDecimals), .. elevation, .. leg]);
            }

            b.Table(showElevations
                ? new ReportTable("Coordinates, bearings and distances",
                    ["Point", "Easting (m)", "Northing (m)", "Elev. (m)", "Bearing to next", "Distance (m)"], [22, 36, 36, 22, 36, 28], [false, true, true, true, true, true], rows)
                : new ReportTable("Coordinates, bearings and distances",
                    ["Point", "Easting (m)", "Northing (m)", "Bearing to next", "Distance (m)"], [24, 40, 40, 42, 34], [false, true, true, true, true], rows));
        }

        b.Reserve(60);
        b.Heading("Parcel-to-parcel analysis");
        // An empty pair list gets a sentence instead of an empty table.
        if (analysis.Count == 0)
        {
            b.Paragraph("The composite holds one parcel, so there are no pairs to compare.", 3.5, Ink);
        }
        else
        {
            b.Table(new ReportTable("Relationship, distance, bearing and overlap",
                ["Parcel A", "Parcel B", "Relationship", "Distance", "Bearing A→B", "Overlap area", "Overlap of A / B"],
                [20, 20, 25, 23, 31, 31, 30], [false, false, false, true, true, true, true],
                [.. analysis.Select(p => new[]
                {
                    p.A.Name, p.B.Name, p.Relation.ToString().ToUpperInvariant(), N(p.DistanceMetres, b.distanceDecimals) + " m", Brg(p.Bearing),
                    p.HasOverlap ? N(p.OverlapSquareMetres, 2) + " m²" : "0.00 m²",
                    p.HasOverlap ? $"{p.PercentOfA:0.00}% / {p.PercentOfB:0.00}%" : "None",
                })]));
            b.Table(new ReportTable("Nearest points between boundaries",
                ["Parcel A", "Parcel B", "On A (nearest corner; coordinates)", "On B (nearest corner; coordinates)"],
                [20, 20, 70, 70], [false, false, false, false],
                [.. analysis.Select(p => new[]
                {
                    p.A.Name, p.B.Name,
                    $"{p.NearestCornerA};  {N(p.NearestOnA.Easting, b.coordinateDecimals)}, {N(p.NearestOnA.Northing, b.coordinateDecimals)}",
                    $"{p.NearestCornerB};  {N(p.NearestOnB.Easting, b.coordinateDecimals)}, {N(p.NearestOnB.Northing, b.coordinateDecimals)}",
                })]));
            // The nearby threshold is printed rounded to whole metres.
            b.Paragraph("Distance and bearing are measured from the nearest point on one boundary to the nearest point on the other; that point can lie along a side, so the nearest corner is named too. Where boundaries touch or overlap the distance is 0.00 m and there is no bearing. A pair is “nearby” when the boundaries are within " + SpatialComposite.NearbyMetres.ToString("0", CultureInfo.InvariantCulture) + " m.", 3.0, Muted);
        }

        b.Heading("Overlap analysis");
        var overlapping = analysis.Where(p => p.HasOverlap).ToList();
        if (overlapping.Count == 0)
        {
            b.Paragraph("No parcel overlaps detected.", 3.6, Ink);
        }
        else
        {
            b.Paragraph($"Parcel pairs with an overlap: {overlapping.Count}.", 3.6, Ink);
            foreach (var pair in overlapping)
            {
                // Four rows per overlapping pair; Detail is appended only when it is non-empty.
                b.Rows(
                [
                    (pair.A.Name + " ↔ " + pair.B.Name, pair.Relation.ToString().ToUpperInvariant() + (pair.Detail.Length > 0 ? "  ·  " + pair.Detail : string.Empty)),
                    ("Overlap area", N(pair.OverlapSquareMetres, 2) + " m²  ·  " + N(pair.OverlapSquareFeet, 2) + " ft²  ·  " + N(pair.OverlapHectares, 4) + " hectares  ·  " + N(pair.OverlapAcres, 4) + " acres"),
                    (pair.A.Name + " affected", $"{pair.PercentOfA:0.00}% of {pair.A.Name}"),
                    (pair.B.Name + " affected", $"{pair.PercentOfB:0.00}% of {pair.B.Name}"),
                ]);
            }
        }

        b.Heading("Notes");
        b.Paragraph("Every parcel is drawn at its real coordinates under one scale; no parcel was moved or scaled on its own. Areas, perimeters, bearings and distances come from the same survey calculations as the survey plan; overlaps, distances and relationships are computed from the parcel geometry, not from the picture. Figures should be read within the stated coordinate reference system.", 3.2, Muted);
    }

    /// <summary>The shoelace centroid of a (possibly concave) ring.</summary>
    private static (double Easting, double Northing) Centroid(IReadOnlyList<Coordinate> ring)
    {
        double area = 0, cx = 0, cy = 0;
        for (var i = 0; i < ring.Count; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Count];
            var cross = a.Easting * b.Northing - b.Easting * a.Northing;
            area += cross;
            cx += (a.Easting + b.Easting) * cross;
            cy += (a.Northing + b.Northing) * cross;
        }

        return Math.Abs(area) < 1e-12 ? (ring.Average(p => p.Easting), ring.Average(p => p.Northing)) : (cx / (3 * area), cy / (3 * area));
    }
}
