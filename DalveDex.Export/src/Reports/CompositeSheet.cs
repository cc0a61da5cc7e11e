using System.Globalization;
using DalveDex.Core.Styling;
using DalveDex.Export.Dxf;
using DalveDex.Geometry;
using DalveDex.Layout;
using DalveDex.Rendering;
using DalveDex.Rendering.Skia;
using netDxf;
using netDxf.Header;
using netDxf.Units;
using SkiaSharp;
using Layer = netDxf.Tables.Layer;

namespace DalveDex.Export.Reports;

/// <summary>How a composite sheet arranges its parcels.</summary>
public enum CompositeArrangement
{
    /// <summary>Finds the arrangement that lets every parcel sit as large as it can.</summary>
    Grid,

    /// <summary>Every parcel in one row.</summary>
    Horizontal,

    /// <summary>Every parcel in one column.</summary>
    Vertical,

    /// <summary>Grid positions, each moved by its parcel's page offset.</summary>
    Manual
}

/// <summary>One parcel on a composite sheet, with an optional page offset in millimetres.</summary>
public sealed record CompositeItem(ParcelData Parcel, double OffsetX = 0, double OffsetY = 0);

/// <summary>One parcel's place on the sheet, and the scale it was given.</summary>
public sealed record CompositePlacement(ParcelData Parcel, double X, double Y,
    double Width, double Height, int Denominator)
{
    /// <summary>Drawn millimetres per metre of ground.</summary>
    public double Scale => 1000.0 / Denominator;
}

/// <summary>
/// Several parcels drawn onto one printed sheet, each at the largest standard scale its
/// cell allows, with its own boundary, point labels, distances, north arrow, scale and area.
/// </summary>
public sealed class CompositeSheet
{
    /// <summary>
    /// Scales worth drawing at — every other figure on the sheet has to read off them, so
    /// arbitrary denominators would make a printed sheet harder rather than easier to read.
    /// </summary>
    private static readonly int[] Standard = { 100, 200, 250, 500, 1000, 1250, 1500, 2000, 2500,
                                                3000, 4000, 5000, 10000, 20000, 25000, 50000,
                                                100000 };

    /// <summary>Margin between the page edge and the sheet frame.</summary>
    private const double OuterMargin = 8;

    private const double HeaderHeight = 24;
    private const double FooterHeight = 10;
    private const double CaptionHeight = 16;
    private const double CellPad = 5;

    /// <summary>Page width, millimetres.</summary>
    public required double Width { get; init; }

    /// <summary>Page height, millimetres.</summary>
    public required double Height { get; init; }

    /// <summary>The parcels, each with an optional page offset.</summary>
    public required IReadOnlyList<CompositeItem> Items { get; init; }

    /// <summary>Title of the sheet, in the header.</summary>
    public string Title { get; init; } = "Composite Plan";

    /// <summary>Footer line along the bottom of the sheet.</summary>
    public string Footer { get; init; } = string.Empty;

    /// <summary>How the parcels are arranged on the sheet.</summary>
    public CompositeArrangement Arrangement { get; init; }

    /// <summary>Where each parcel sits, and the scale it was drawn at.</summary>
    public IReadOnlyList<CompositePlacement> Place()
    {
        var count = Items.Count;
        if (count == 0) return Array.Empty<CompositePlacement>();

        const double margin = 12;
        const double top = HeaderHeight + OuterMargin;
        var usableWidth = Width - 2 * margin;
        var usableHeight = Height - top - OuterMargin - FooterHeight;

        int columns, rows;
        switch (Arrangement)
        {
            case CompositeArrangement.Horizontal: (columns, rows) = (count, 1); break;
            case CompositeArrangement.Vertical: (columns, rows) = (1, count); break;
            // Grid and Manual share the same grid; Manual only shifts each parcel afterwards.
            default: (columns, rows) = BestGrid(count, usableWidth, usableHeight); break;
        }

        var cellWidth = usableWidth / columns;
        var cellHeight = usableHeight / rows;

        var placements = new List<CompositePlacement>();
        for (var index = 0; index < count; index++)
        {
            var item = Items[index];
            // Row-major order: parcels fill a row left to right before the next row starts.
            var column = index % columns;
            var row = index / columns;
            var x = margin + column * cellWidth;
            var y = top + row * cellHeight;

            // The offset moves the cell but not its size, so the scale chosen below ignores the
            // offset, and a shifted parcel may overlap its neighbour or the frame.
            if (Arrangement == CompositeArrangement.Manual)
            {
                x += item.OffsetX;
                y += item.OffsetY;
            }

            placements.Add(new CompositePlacement(item.Parcel, x, y,
                cellWidth, cellHeight, DenominatorFor(item.Parcel, cellWidth, cellHeight)));
        }

        return placements;
    }

    /// <summary>
    /// The largest standard scale at which a parcel's land, its boundary caption and the
    /// margin around it all fit inside one cell. Never zooms in past the largest standard
    /// scale — a parcel much smaller than the cell is drawn at a large scale, not magnified.
    /// </summary>
    public static int DenominatorFor(ParcelData parcel, double cellWidth, double cellHeight)
    {
        ArgumentNullException.ThrowIfNull(parcel);

        var extent = parcel.Content.Extent;

        // Room for a boundary caption under the land and a margin around it.
        var availableWidth = Math.Max(FooterHeight, cellWidth - FooterHeight);
        // Never below FooterHeight, so a cell too small for its caption still yields a finite
        // scale rather than a negative one.
        var availableHeight = Math.Max(FooterHeight, cellHeight - CaptionHeight - FooterHeight);

        // The 1e-6 floor keeps a parcel with zero width or height from dividing by zero. Example:
        // a 100 × 80 mm cell leaves 90 × 54 mm; land 300 m wide and 200 m tall gives min(0.30,
        // 0.27) = 0.27 mm per metre.
        var mmPerMetre = Math.Min(availableWidth / Math.Max(extent.Width, 1e-6),
                                  availableHeight / Math.Max(extent.Height, 1e-6));

        // Continuing the example, 1000 / 0.27 ≈ 3704, so the first standard scale at or above it,
        // 1 : 4000, is chosen.
        var wanted = 1000.0 / mmPerMetre;

        // Standard is in ascending order, so the first match is the largest scale that still fits.
        foreach (var scale in Standard)
            if (scale >= wanted) return scale;

        // Smaller than any standard scale: the next round thousand up,
        // so the sheet still reads as a scaled drawing rather than a picture.
        return (int)Math.Ceiling(wanted / 1000.0) * 1000;
    }

    private (int Columns, int Rows) BestGrid(int n, double width, double height)
    {
        var best = (Columns: 1, Rows: n);
        var score = double.NegativeInfinity;

        for (var columns = 1; columns <= n; columns++)
        {
            // Enough rows to hold every parcel; the last row may be part-empty, e.g. 5 parcels in
            // 3 columns gives 2 rows and one empty cell.
            var rows = (int)Math.Ceiling(n / (double)columns);
            var total = 0.0;

            foreach (var item in Items)
            {
                // Each candidate grid is scored by the scale each parcel would get in a cell of
                // that grid's size, so fewer columns trades width for height per cell.
                var denominator = DenominatorFor(item.Parcel, width / columns, height / rows);

                // Logarithmic: a doubling of scale counts the same at every size. The
                // reader notices the *ratio*, not the absolute gain, and a linear sum would
                // let one already-large parcel dominate every decision for no visual reason.
                total -= Math.Log(denominator);
            }

            // Prefers the arrangement with fewer empty cells when the ratio term ties.
            //
            // 1e-6 is below any real ratio gap between *different* arrangements but
            // above floating-point rounding, so it only ever settles an exact tie.
            total -= (columns * rows - n) * 1e-6;

            // Strictly greater, so on an exact tie the grid with fewer columns, found first, is
            // kept.
            if (total > score)
            {
                score = total;
                best = (columns, rows);
            }
        }

        return best;
    }

    /// <summary>Draws the whole sheet through any surface.</summary>
    public void Render(IDrawingSurface surface, double pixelsPerMillimetre)
    {
        ArgumentNullException.ThrowIfNull(surface);

        var sheet = new ParcelReportDocument.Sheet(surface, pixelsPerMillimetre);
        var ink = RgbaColor.Parse("#1A2430");
        var green = RgbaColor.Parse("#0E5A3A");
        var muted = RgbaColor.Parse("#5B6672");
        var rule = RgbaColor.Parse("#C9D2CD");
        var accent = RgbaColor.Parse("#8CC63F");

        surface.Clear(RgbaColor.Parse("#FFFFFF"));

        var placements = Place();

        using (sheet.Layer("FRAME"))
        {
            // Outer frame, then a 1 mm accent band under the header.
            sheet.Rect(OuterMargin, OuterMargin, Width - OuterMargin * 2, Height - OuterMargin * 2,
                ink, 0.5, null);
            sheet.Rect(OuterMargin, HeaderHeight + CellPad, Width - OuterMargin * 2, 1, null, 0, accent);
        }

        using (sheet.Layer("TITLE_BLOCK"))
        {
            sheet.Text(13, HeaderHeight - 5, "BRIDADEX", 8.0, green, TextAnchor.Left, true);
            sheet.Text(Width - OuterMargin - CellPad, HeaderHeight - 7, Title.ToUpperInvariant(),
                       5.0, ink, TextAnchor.Right, true);

            // Printing a scale on a sheet where every parcel uses a different one would
            // be a lie — the scale that applies is the one under each parcel.
            var scaleLine = placements.Select(p => p.Denominator).Distinct().Count() == 1
                ? "All parcels are drawn at 1 : " + placements[0].Denominator.ToString(CultureInfo.InvariantCulture)
                : "Each parcel is drawn at the scale shown beneath it";

            sheet.Text(Width - OuterMargin - CellPad, HeaderHeight - 1,
                       $"{placements.Count} parcel{(placements.Count == 1 ? string.Empty : "s")}  ·  {scaleLine}",
                       3.0, muted, TextAnchor.Right);

            if (Footer.Length > 0)
                sheet.Text(Width / 2, Height - OuterMargin - 4, Footer, 2.6, muted, TextAnchor.Centre);
        }

        foreach (var placement in placements)
            DrawParcel(sheet, placement, ink, green, muted, rule);
    }

    private static void DrawParcel(ParcelReportDocument.Sheet s, CompositePlacement p,
        RgbaColor ink, RgbaColor green, RgbaColor muted, RgbaColor rule)
    {
        var parcel = p.Parcel;
        var extent = parcel.Content.Extent;

        using (s.Layer("FRAME"))
            s.Rect(p.X, p.Y, p.Width, p.Height, rule, 0.2, null);

        // Land centred within the cell, above its caption.
        var left = p.X + CellPad;
        var top = p.Y + CellPad;
        // These must stay the same as the available sizes in DenominatorFor, or the land drawn at
        // p.Scale would no longer fit the room it was measured against.
        var availableWidth = p.Width - FooterHeight;
        var availableHeight = p.Height - CaptionHeight - FooterHeight;

        // Centres the drawn land in the leftover room; at a rounded-up standard scale the land is
        // smaller than the room, so both offsets are positive.
        var offsetX = left + (availableWidth - extent.Width * p.Scale) / 2.0;
        var offsetY = top + (availableHeight - extent.Height * p.Scale) / 2.0;

        // Page y runs downward while northing runs up, so the northing is measured down from the
        // extent's top edge.
        var points = parcel.Ring.Select(c => (
            X: offsetX + (c.Easting - extent.MinEasting) * p.Scale,
            Y: offsetY + (extent.MaxNorthing - c.Northing) * p.Scale)).ToList();

        // The vertex average is used as the parcel's centre for pushing labels outward and
        // distances inward.
        var centreX = points.Average(q => q.X);
        var centreY = points.Average(q => q.Y);

        using (s.Layer("BOUNDARY"))
            s.Poly(points, green, 0.5, RgbaColor.Parse("#EAF3EE"), closed: true);

        using (s.Layer("POINTS"))
            foreach (var q in points) s.Dot(q.X, q.Y, 0.6, ink);

        using (s.Layer("LABELS"))
            for (var index = 0; index < points.Count; index++)
            {
                var (px, py) = points[index];
                var dx = px - centreX;
                var dy = py - centreY;
                // The floor keeps a vertex that sits on the centre from dividing by zero; its
                // label then stays on the point.
                var length = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-6);

                s.Text(px + dx / length * 2.6, py + dy / length * 2.6 + 0.8,
                       parcel.Content.Points[index].Id, 2.4, ink,
                       dx < -0.5 ? TextAnchor.Right : dx > 0.5 ? TextAnchor.Left : TextAnchor.Centre, true);
            }

        using (s.Layer("DIMENSIONS"))
            for (var index = 0; index < points.Count && index < parcel.Content.Legs.Count; index++)
            {
                var (ax, ay) = points[index];
                var (bx, by) = points[(index + 1) % points.Count];

                var mx = (ax + bx) / 2;
                var my = (ay + by) / 2;
                var dx = centreX - mx;
                var dy = centreY - my;
                var length = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-6);
                var ux = dx / length;
                var uy = dy / length;

                // The distance is nudged toward the centre, inside the boundary, sideways when the
                // inward direction is mostly horizontal and vertically otherwise.
                if (Math.Abs(ux) > Math.Abs(uy))
                    s.Text(mx + ux * 1.6, my + 0.7, parcel.Content.Legs[index].Distance, 2.0, muted,
                           ux > 0 ? TextAnchor.Left : TextAnchor.Right);
                else
                    s.Text(mx, my + uy * 2.4 + 0.7, parcel.Content.Legs[index].Distance, 2.0, muted,
                           TextAnchor.Centre);
            }

        using (s.Layer("NORTH_ARROW"))
        {
            var x = p.X + p.Width - 9;
            var y = p.Y + 8;
            s.Line(x, y + 7, x, y, 0.3, ink);
            s.Poly(new[] { (x, y - 0.5), (x - 1.1, y + 2), (x + 1.1, y + 2) },
                ink, 0.1, ink, closed: true);
            s.Text(x, y - 1.7, "N", 2.6, ink, TextAnchor.Centre, true);
        }

        using (s.Layer("TITLE_BLOCK"))
        {
            var info = parcel.Info;
            var captionY = p.Y + p.Height - CaptionHeight + 3;

            s.Text(p.X + p.Width / 2, captionY,
                   info.Label + (string.IsNullOrWhiteSpace(info.Name) || info.Label == info.Name.Trim()
                        ? string.Empty
                        : "  ·  " + info.Name.Trim()),
                   3.4, ink, TextAnchor.Centre, true);

            s.Text(p.X + p.Width / 2, captionY + 4.6,
                   "Area " + parcel.AreaTexts().Item1 + "  ·  Scale 1 : "
                   + p.Denominator.ToString(CultureInfo.InvariantCulture),
                   2.8, ink, TextAnchor.Centre);

            // The parcel's own record, so the sheet is one that can stand on its own.
            var line = string.Join(", ", new[] { info.Address, info.LocalGovernment, info.State }
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim()));

            if (line.Length > 0)
                s.Text(p.X + p.Width / 2, captionY + 8.6, line, 2.4, muted, TextAnchor.Centre);
        }
    }

    /// <summary>Writes the sheet as a single-page PDF in millimetres.</summary>
    public void WritePdf(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // Millimetres to PDF points (1/72 inch), the unit a printer actually uses.
        const double scale = PageUnits.PointsPerInch / PageUnits.MillimetresPerInch;

        var metadata = new SKDocumentPdfMetadata
        {
            Title = Title,
            Creator = "BRIDADEX",
            Producer = "BRIDADEX",
            Creation = DateTime.Now,
            RasterDpi = 600
        };

        using var document = SKDocument.CreatePdf(stream, metadata)
            ?? throw new InvalidOperationException("Skia declined to open a PDF document.");

        // The page is sized in PDF points, and Render is given the same factor so sheet
        // millimetres map onto it.
        var canvas = document.BeginPage((float)(Width * scale), (float)(Height * scale));
        // EndPage runs even if rendering throws, so the document is not left with an open page.
        try
        {
            using (var surface = new SkiaDrawingSurface(canvas, new ScreenSize(Width * scale, Height * scale)))
                Render(surface, scale);
        }
        finally
        {
            document.EndPage();
        }

        // Close writes the finished PDF to the stream; nothing usable is written before it.
        document.Close();
        stream.Flush();
    }

    /// <summary>Writes the sheet as a single PNG at the given resolution.</summary>
    public void WritePng(double dotsPerInch, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var pixelsPerMillimetre = dotsPerInch / PageUnits.MillimetresPerInch;
        var width = (int)Math.Round(Width * pixelsPerMillimetre);
        var height = (int)Math.Round(Height * pixelsPerMillimetre);

        // Caps each side at 20000 pixels; an 841 mm side at 600 dpi is about 19866 pixels and
        // still passes.
        if (width > Images.PngPlanWriter.MaximumPixelsPerSide || height > Images.PngPlanWriter.MaximumPixelsPerSide)
            throw new InvalidOperationException(
                $"{width} × {height} pixels is larger than BRIDADEX will produce. Choose a lower resolution.");

        // Four bytes per pixel, so the cap still allows an image of up to about 1.6 GB.
        using var surfaceBitmap = SKSurface.Create(new SKImageInfo(width, height,
            SKColorType.Bgra8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException("There was not enough memory for the image.");

        using (var surface = new SkiaDrawingSurface(surfaceBitmap.Canvas, new ScreenSize(width, height)))
            Render(surface, pixelsPerMillimetre);

        // Pending drawing is flushed so the snapshot holds the whole sheet.
        surfaceBitmap.Canvas.Flush();

        using var image = surfaceBitmap.Snapshot();
        // PNG is lossless; the quality argument does not change the pixels.
        using var bytes = image.Encode(SKEncodedImageFormat.Png, 100);
        bytes.SaveTo(stream);
    }

    /// <summary>Writes the sheet as an AutoCAD file, one drawing unit per millimetre.</summary>
    public void WriteDxf(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var dxf = new DxfDocument(DxfVersion.AutoCad2004);
        dxf.DrawingVariables.InsUnits = DrawingUnits.Millimeters;
        dxf.Comments.Clear();
        dxf.Comments.Add("Produced by BRIDADEX: composite plan, one drawing unit per sheet millimetre");

        var layers = new Dictionary<string, Layer>(StringComparer.Ordinal);
        // Every plan layer is created up front so the surface can find a layer for each name
        // Render uses.
        foreach (var name in PlanLayers.All)
        {
            var layer = new Layer(name)
            {
                Color = DxfDrawingSurface.ToDxfColour(RgbaColor.Parse("#111111"))
            };
            dxf.Layers.Add(layer);
            layers[name] = layer;
        }

        using var surface = new DxfDrawingSurface(new ScreenSize(Width, Height), layers,
                                                  useNominalTextHeight: false);
        // A factor of 1 makes one drawing unit equal one sheet millimetre, matching InsUnits.
        Render(surface, 1);

        // The entities are only collected by the surface; they join the document here, after the
        // whole sheet is drawn.
        dxf.Entities.Add(surface.Entities);

        // Save reports failure by returning false rather than throwing, so it is turned into an
        // exception here.
        if (!dxf.Save(path))
            throw new IOException($"netDxf declined to write {Path.GetFileName(path)}.");
    }
}
