/*
 * Builds a paginated parcel report from a ParcelReportModel and outputs it as a vector PDF or as
 * PNG page previews. Create runs Layout once, using a throwaway Skia canvas to measure text.
 * Layout does not draw anything. It records closures that take a Sheet, grouped into one list per
 * page. RenderPage later replays one page's closures through a Sheet, which scales the report's
 * millimetre coordinates to the target surface, and then adds the footer. WritePdf and WritePng
 * only differ in the surface and scale they hand to RenderPage. Because of this, the page count
 * and every position are fixed before anything is drawn.
 */
using System.Globalization;
using DalveDex.Core.Styling;
using DalveDex.Geometry;
using DalveDex.Rendering;
using DalveDex.Rendering.Skia;
using SkiaSharp;

namespace DalveDex.Export.Reports;

/// <summary>
/// The constructor is private, so the only way to get an instance is Create, which guarantees that
/// the page list is filled before PageCount or RenderPage is used.
/// </summary>
public sealed class ParcelReportDocument
    {
        internal const double PageWidth = 210;
        internal const double PageHeight = 297;
        internal const double Margin = 15;
        internal const double ContentWidth = 180;
        /// <summary>
        /// Lowest baseline that body content may reach (20 mm above the page foot), which keeps
        /// rows clear of the footer drawn at y = 288.
        /// </summary>
        internal const double Bottom = 277;
        internal const double RowHeight = 6;

        internal static readonly RgbaColor Green = RgbaColor.Parse("#0E5A3A");
        internal static readonly RgbaColor Lime = RgbaColor.Parse("#8CC63F");
        internal static readonly RgbaColor Ink = RgbaColor.Parse("#1A2430");
        internal static readonly RgbaColor Muted = RgbaColor.Parse("#5B6672");
        internal static readonly RgbaColor Rule = RgbaColor.Parse("#D5DDD8");
        internal static readonly RgbaColor Band = RgbaColor.Parse("#E6F0EA");
        internal static readonly RgbaColor Zebra = RgbaColor.Parse("#F6F9F7");
        internal static readonly RgbaColor Paper = RgbaColor.Parse("#FFFFFF");
        internal static readonly RgbaColor Tint = RgbaColor.Parse("#DDEBE2");

        private readonly ParcelReportModel model;
        /// <summary>
        /// One inner list per page, holding the deferred drawing steps in paint order. Only Layout
        /// adds to it.
        /// </summary>
        private readonly List<List<Action<Sheet>>> pages = [];

        private ParcelReportDocument(ParcelReportModel model)
        {
            this.model = model;
        }

        /// <summary>Number of <i>A4</i> pages the parcel report occupies.</summary>
        public int PageCount => pages.Count;

        /// <summary>The page size in millimetres.</summary>
        public static (double Width, double Height) PageSize => (PageWidth, PageHeight);

        /// <summary>
        /// Lays the report out against a measuring surface. Pagination depends on the
        /// actual width of text, so the layout pass measures with the same renderer
        /// that later draws the page.
        /// </summary>
        public static ParcelReportDocument Create(ParcelReportModel model)
        {
            ArgumentNullException.ThrowIfNull(model);
            // Text widths are measured in millimetres directly, because the measuring surface is
            // sized to the page in millimetres and text sizes are given in millimetres.
            ParcelReportDocument document = new(model);
            using SKBitmap bitmap = new(1, 1, false);
            using SKCanvas canvas = new(bitmap);
            using SkiaDrawingSurface measurer = new(canvas, new ScreenSize(PageWidth, PageHeight));
            document.Layout(measurer);
            return document;
        }

        /// <summary>
        /// Draws one page. <paramref name="pixelsPerMillimetre"/> maps the report's
        /// millimetre geometry onto the target surface, so the same method serves the
        /// PDF writer and the on-screen preview.
        /// </summary>
        public void RenderPage(int index, IDrawingSurface surface, double pixelsPerMillimetre)
        {
            ArgumentNullException.ThrowIfNull(surface);
            Sheet sheet = new(surface, pixelsPerMillimetre);
            // The page is cleared first, so replayed content and the footer paint over a white
            // page.
            surface.Clear(Paper);
            // An index outside 0..PageCount-1 throws from the list indexer. The footer comes after
            // the content, so it is drawn on top of it.
            foreach (Action<Sheet> item in pages[index]) item(sheet);
            sheet.Text(Margin, 288, "GEO3NEX Parcel Report  ·  " + model.Subtitle, 2.8, Muted, TextAnchor.Left);
            sheet.Text(PageWidth - Margin, 288, $"Page {index + 1} of {PageCount}", 2.8, Muted, TextAnchor.Right);
        }

        /// <summary>Writes the report as a vector PDF; every colour is a PDF fill.</summary>
        public void WritePdf(Stream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            SKDocumentPdfMetadata metadata = new()
            {
                Title = "Parcel Report - " + model.Subtitle,
                Author = model.Parcel.Info.Surveyor,
                Creator = "GEO3NEX " + model.Version,
                Producer = "GEO3NEX " + model.Version,
                Creation = DateTime.Now,
                RasterDpi = 600f,
            };
            using SKDocument document = SKDocument.CreatePdf(stream, metadata)
                ?? throw new InvalidOperationException("Skia declined to open a PDF document.");
            // Points per millimetre: PDF pages are sized in points, so both the page size and the
            // Sheet scale use this factor. The report's millimetre layout therefore maps
            // one-to-one onto the PDF page.
            const double PointsPerMillimetre = DalveDex.Layout.PageUnits.PointsPerInch / DalveDex.Layout.PageUnits.MillimetresPerInch;
            for (int page = 0; page < PageCount; page++)
            {
                SKCanvas canvas = document.BeginPage(
                    (float)(PageWidth * PointsPerMillimetre),
                    (float)(PageHeight * PointsPerMillimetre));
                // EndPage sits in a finally block, so a page that fails to render is still closed
                // before the exception propagates.
                try
                {
                    using SkiaDrawingSurface surface = new(canvas, new ScreenSize(PageWidth * PointsPerMillimetre, PageHeight * PointsPerMillimetre));
                    RenderPage(page, surface, PointsPerMillimetre);
                }
                finally
                {
                    document.EndPage();
                }
            }
            // Closing the document writes out the PDF to the stream. The stream is flushed here
            // but left open for the caller.
            document.Close();
            stream.Flush();
        }

        /// <summary>The page rendered as a PNG image — the print preview.</summary>
        public void WritePng(int index, double dotsPerInch, Stream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            // With 25.4 mm per inch, 300 dpi gives about 11.81 px/mm, which yields a 2480 × 3508
            // pixel bitmap.
            double pixelsPerMillimetre = dotsPerInch / DalveDex.Layout.PageUnits.MillimetresPerInch;
            int width = (int)Math.Round(PageWidth * pixelsPerMillimetre);
            int height = (int)Math.Round(PageHeight * pixelsPerMillimetre);
            using SKSurface surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul))
                ?? throw new InvalidOperationException("There was not enough memory for the preview.");
            // The drawing surface sits in its own block, so it is disposed before the canvas is
            // flushed and snapshotted.
            using (SkiaDrawingSurface drawing = new(surface.Canvas, new ScreenSize(width, height)))
            {
                RenderPage(index, drawing, pixelsPerMillimetre);
            }
            surface.Canvas.Flush();
            using SKImage image = surface.Snapshot();
            using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
            data.SaveTo(stream);
        }

        /// <summary>
        /// Paginates the report. The first page carries the summary, the location,
        /// the areas and the plan, which fills what remains; the tables, the technical
        /// information and the notes follow on later pages.
        /// </summary>
        private void Layout(SkiaDrawingSurface measurer)
        {
            // Starts a page and emits the shared masthead onto it. Content on later pages starts
            // at y = 36, below the rules at 23–24.8.
            void NewPage()
            {
                pages.Add([]);
                Emit(sheet =>
                {
                    sheet.Text(Margin, 19, "GEO3NEX", 9, Green, TextAnchor.Left, bold: true);
                    sheet.Text(PageWidth - Margin, 19, "PARCEL REPORT", 3.4, Muted, TextAnchor.Right);
                    sheet.Rect(Margin, 23, ContentWidth, 1.2, null, 0, Lime);
                    sheet.Line(Margin, 24.8, PageWidth - Margin, 24.8, 0.2, Rule);
                });
            }

            // Always appends to the most recently opened page, so a step lands on whichever page
            // NewPage last created.
            void Emit(Action<Sheet> action) => pages[^1].Add(action);

            void Heading(double y, string text) =>
                Emit(sheet => sheet.Text(Margin, y, text, 4.4, Green, TextAnchor.Left, bold: true));

            double Width(string text, double size, bool bold = false) =>
                measurer.MeasureText(text, new TextStyle(Ink, size, Bold: bold));

            // A greedy word wrap. Words are added while the measured width stays within the limit.
            // A single word wider than the limit still gets its own line and is not split. Text
            // that is empty or only spaces yields no lines.
            List<string> Wrap(string text, double size, double width)
            {
                List<string> lines = [];
                string current = string.Empty;
                foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = current.Length == 0 ? word : current + " " + word;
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
                if (current.Length > 0) lines.Add(current);
                return lines;
            }

            NewPage();
            Emit(sheet =>
            {
                sheet.Text(Margin, 38, model.Subtitle, 7, Green, TextAnchor.Left, bold: true);
                sheet.Text(Margin, 45, "Generated " + model.Generated + "  ·  GEO3NEX " + model.Version,
                    3.2, Muted, TextAnchor.Left);
            });
            // Each text line captures a copy of top. The lambdas only run at render time, and by
            // then top has moved to its final value.
            double top = 55;
            Heading(top, "Parcel summary");
            top += 6;
            foreach (string line in Wrap(model.Summary, 3.6, ContentWidth))
            {
                double ly = top;
                Emit(sheet => sheet.Text(Margin, ly, line, 3.6, Ink, TextAnchor.Left));
                top += 5;
            }
            top += 4;

            // Location and Areas are two columns that start at the same top. Labels sit at the
            // margin, and values are wrapped to 50 mm at x = 55.
            Heading(top, "Location and project");
            double lineY = top + 6;
            foreach ((string label, string value) in model.Location)
            {
                List<string> wrapped = Wrap(value, 3.5, 50);
                double rowY = lineY;
                Emit(sheet =>
                {
                    sheet.Text(Margin, rowY, label, 3.0, Muted, TextAnchor.Left);
                    for (int k = 0; k < wrapped.Count; k++) sheet.Text(55, rowY + k * 4.4, wrapped[k], 3.5, Ink, TextAnchor.Left);
                });
                // Row advance is at least 6.2 mm, otherwise 4.4 mm per wrapped line plus 1.8. One
                // line gives 6.2, three lines give 15.0.
                lineY += Math.Max(6.2, wrapped.Count * 4.4 + 1.8);
            }

            // The right-hand column at x = 112 shares the heading line of the location block. Its
            // rows are a fixed 7 mm apart.
            double areaHeadingY = top;
            Emit(sheet => sheet.Text(112, areaHeadingY, "Area and perimeter", 4.4, Green, TextAnchor.Left, bold: true));
            double areaY = top + 6;
            foreach ((string label, string value) in model.Areas)
            {
                double rowY = areaY;
                Emit(sheet =>
                {
                    sheet.Text(112, rowY, label, 3, Muted, TextAnchor.Left);
                    sheet.Text(PageWidth - Margin, rowY, value, 3.7, Ink, TextAnchor.Right);
                    sheet.Line(112, rowY + 1.9, PageWidth - Margin, rowY + 1.9, 0.15, Rule);
                });
                areaY += 7;
            }
            // The section below starts under whichever column ended lower.
            top = Math.Max(lineY, areaY) + 6;

            Heading(top, "Parcel plan");
            double boxY = top + 3;
            // The plan takes the rest of the first page down to Bottom, with a floor of 60 mm. For
            // example, boxY = 150 gives a 127 mm box.
            double boxH = Math.Max(60, Bottom - boxY);
            Emit(sheet => DrawParcelFigure(sheet, model.Parcel, Margin, boxY, ContentWidth, boxH));

            // Tables always begin on a fresh page, after the plan.
            NewPage();
            top = 36;
            foreach (ReportTable table in model.Tables)
            {
                // A table only starts on the current page if its heading, header row and the first
                // two body rows fit (8 + 18 mm). Otherwise it moves to a new page.
                if (top + 8 + 3 * RowHeight > Bottom)
                {
                    NewPage();
                    top = 36;
                }
                Heading(top, table.Title);
                top += 9;
                double headerY = top;
                Emit(sheet => DrawRow(sheet, headerY, table.Widths, table.Header, table.RightAligned,
                    header: true, shade: false));
                top += RowHeight;
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    // A row that would pass Bottom opens a new page, and the header row is
                    // repeated there first.
                    if (top + RowHeight > Bottom)
                    {
                        NewPage();
                        top = 36;
                        double repeatY = top;
                        Emit(sheet => DrawRow(sheet, repeatY, table.Widths, table.Header, table.RightAligned,
                            header: true, shade: false));
                        top += RowHeight;
                    }
                    double rowY = top;
                    string[] cells = table.Rows[r];
                    // Odd-indexed rows are shaded. The index runs across page breaks, so the
                    // stripe pattern continues unbroken.
                    bool shade = r % 2 == 1;
                    Emit(sheet => DrawRow(sheet, rowY, table.Widths, cells, table.RightAligned,
                        header: false, shade));
                    top += RowHeight;
                }
                top += 9;
            }

            // The whole technical block moves to a new page if it does not fit where it is. The
            // per-row check below still splits a block that is longer than a page.
            if (top + 12 + model.Technical.Count * RowHeight > Bottom)
            {
                NewPage();
                top = 36;
            }
            Heading(top, "Technical information");
            top += 5;
            foreach ((string label, string value) in model.Technical)
            {
                if (top + RowHeight > Bottom)
                {
                    NewPage();
                    top = 36;
                }
                double rowY = top;
                Emit(sheet =>
                {
                    sheet.Text(Margin, rowY, label, 3.0, Muted, TextAnchor.Left);
                    sheet.Text(75, rowY, value, 3.5, Ink, TextAnchor.Left);
                    sheet.Line(Margin, rowY + 1.9, PageWidth - Margin, rowY + 1.9, 0.12, Rule);
                });
                top += RowHeight;
            }
            top += 8;
            List<string> notes = Wrap(model.Note, 3.2, ContentWidth);
            // Notes are treated the same way: the heading and all the wrapped lines move together
            // if they would pass Bottom.
            if (top + 8 + notes.Count * 4.4 > Bottom)
            {
                NewPage();
                top = 36;
            }
            Heading(top, "Notes");
            top += 6;
            foreach (string line in notes)
            {
                double ny = top;
                Emit(sheet => sheet.Text(Margin, ny, line, 3.2, Muted, TextAnchor.Left));
                top += 4.4;
            }
        }

        /// <summary>One ruled table row; headers are shaded, body rows alternately.</summary>
        internal static void DrawRow(Sheet s, double y, IReadOnlyList<double> widths,
            IReadOnlyList<string> cells, IReadOnlyList<bool> right, bool header, bool shade)
        {
            // y is the text baseline. The 6 mm band runs from 4.4 mm above it down to the rule at
            // y + 1.6, so adjacent rows meet exactly.
            if (header) s.Rect(Margin, y - 4.4, ContentWidth, RowHeight, null, 0, Band);
            else if (shade) s.Rect(Margin, y - 4.4, ContentWidth, RowHeight, null, 0, Zebra);
            double x = Margin;
            // Cells beyond the number of column widths are not drawn. right must contain an entry
            // for every column that is drawn.
            for (int k = 0; k < cells.Count && k < widths.Count; k++)
            {
                double pad = 1.8;
                // Right-aligned cells are anchored 1.8 mm inside the right edge of their column.
                // Left-aligned cells start 1.8 mm inside the left edge.
                if (right[k])
                    s.Text(x + widths[k] - pad, y, cells[k], 3.3, header ? Green : Ink, TextAnchor.Right, header);
                else
                    s.Text(x + pad, y, cells[k], 3.3, header ? Green : Ink, TextAnchor.Left, header);
                x += widths[k];
            }
            s.Line(Margin, y + 1.6, PageWidth - Margin, y + 1.6, 0.1, Rule);
        }

        /// <summary>
        /// The parcel as a drawn plan: content points outlined in green, grid north
        /// up, and a scale bar.
        /// </summary>
        internal static void DrawParcelFigure(Sheet s, ParcelData parcel,
            double x, double y, double w, double h)
        {
            s.Rect(x, y, w, h, Rule, 0.3, null);
            IReadOnlyList<Coordinate> ring = parcel.Ring;
            BoundingBox b = parcel.Content.Extent;
            const double pad = 22;
            // A zero-width or zero-height extent is clamped to 1e-6 so that the scale division
            // below cannot divide by zero.
            double width = Math.Max(b.Width, 1e-6), depth = Math.Max(b.Height, 1e-6);
            // A single scale keeps the plan's shape. It fits the extent inside the box less 22 mm
            // padding on each side, and the plan is then centred on both axes.
            double scale = Math.Min((w - pad * 2) / width, (h - pad * 2) / depth);
            double ox = x + (w - width * scale) / 2.0;
            double oy = y + (h - depth * scale) / 2.0;
            // Northing is flipped, because page y grows downward while northing grows upward. The
            // maximum northing therefore sits at the top.
            List<(double X, double Y)> pts = [.. ring.Select(c => (
                ox + (c.Easting - b.MinEasting) * scale,
                oy + (b.MaxNorthing - c.Northing) * scale))];
            // The outline is drawn through Sheet.Poly, which fills with the tint first and strokes
            // the green outline over it.
            s.Poly(pts, Green, 0.7, Tint, true);
            // The centroid is the plain average of the vertices. Labels are pushed away from it so
            // that they sit outside the outline.
            double cx = pts.Average(p => p.X), cy = pts.Average(p => p.Y);
            for (int k = 0; k < pts.Count; k++)
            {
                s.Dot(pts[k].X, pts[k].Y, 0.9, Green);
                double dx = pts[k].X - cx, dy = pts[k].Y - cy;
                double len = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-6);
                double lx = pts[k].X + dx / len * 3.2, ly = pts[k].Y + dy / len * 3.2;
                // Labels are taken from Content.Points by the same index as the ring vertex, so
                // there must be at least as many points as ring vertices. The anchor follows the
                // horizontal direction of the push, with a ±0.5 mm dead zone for centring.
                s.Text(lx, ly + 1.1, parcel.Content.Points[k].Id, 3.1, Ink,
                    dx < -0.5 ? TextAnchor.Right : dx > 0.5 ? TextAnchor.Left : TextAnchor.Centre, bold: true);
            }

            // North arrow and a scale bar: map elements that work at any size.
            double nx = x + w - 12, ny = y + 8;
            // A 12 mm shaft with a filled triangular head at its upper end and an N above it.
            s.Line(nx, ny + 12, nx, ny, 0.5, Ink);
            s.Poly([(nx, ny - 1), (nx - 1.6, ny + 3), (nx + 1.6, ny + 3)], Ink, 0.2, Ink, true);
            s.Text(nx, ny - 3, "N", 3.6, Ink, TextAnchor.Centre, bold: true);

            // This is the ground length that would span a fifth of the box. It is rounded down to
            // 1, 2 or 5 times a power of ten. With w = 180 and scale = 0.5, the target is 72,
            // which becomes 5 × 10, so a 50 m bar drawn 25 mm long.
            double targetMillimetres = w * 0.2 / scale;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(targetMillimetres)));
            double normalised = targetMillimetres / magnitude;
            double length = (normalised >= 5 ? 5 : normalised >= 2 ? 2 : 1) * magnitude;
            double bx = x + 10, by = y + h - 9, bars = length * scale;
            s.Line(bx, by, bx + bars, by, 0.5, Ink);
            s.Line(bx, by - 1.4, bx, by + 1.4, 0.4, Ink);
            s.Line(bx + bars, by - 1.4, bx + bars, by + 1.4, 0.4, Ink);
            s.Text(bx, by - 2.4, "0", 2.8, Ink, TextAnchor.Centre);
            // The length is formatted with the invariant culture so the decimal separator does not
            // depend on the machine's locale.
            s.Text(bx + bars, by - 2.4, length.ToString("0.##", CultureInfo.InvariantCulture) + " m", 2.8, Ink, TextAnchor.Centre);
            s.Text(x + w - 6, y + h - 5, "Plan view, grid north up", 2.6, Muted, TextAnchor.Right);
        }

        /// <summary>
        /// Takes report coordinates, sizes and stroke widths in millimetres and multiplies each by
        /// scale before passing it to the surface. One scale value therefore serves both PDF points
        /// and preview pixels.
        /// </summary>
        internal sealed class Sheet
        {
            private readonly IDrawingSurface surface;
            private readonly double scale;

            public Sheet(IDrawingSurface surface, double scale)
            {
                this.surface = surface;
                this.scale = scale;
            }

            public IDisposable Layer(string name) => surface.BeginLayer(name);

            public void Text(double x, double y, string text, double size, RgbaColor colour,
                TextAnchor anchor = TextAnchor.Left, bool bold = false) =>
                surface.DrawText(new ScreenPoint(x * scale, y * scale), text,
                    new TextStyle(colour, size * scale, anchor, bold));

            public void Line(double x1, double y1, double x2, double y2, double width, RgbaColor colour) =>
                surface.DrawLine(new ScreenPoint(x1 * scale, y1 * scale), new ScreenPoint(x2 * scale, y2 * scale),
                    new StrokeStyle(colour, width * scale));

            public void Rect(double x, double y, double w, double h, RgbaColor? stroke, double width, RgbaColor? fill = null) =>
                surface.DrawRectangle(new ScreenPoint(x * scale, y * scale),
                    new ScreenSize(w * scale, h * scale),
                    stroke is null ? null : new StrokeStyle(stroke.Value, width * scale), fill);

            public void Poly(IReadOnlyList<(double X, double Y)> points, RgbaColor? stroke, double width,
                RgbaColor? fill = null, bool closed = true)
            {
                ScreenPoint[] mapped = [.. points.Select(p => new ScreenPoint(p.X * scale, p.Y * scale))];
                // The fill is painted before the stroke, so the outline stays visible over the
                // fill. Either one can be skipped by passing null.
                if (fill is { } colour) surface.FillPolygon(mapped, colour);
                if (stroke is { } line)
                    surface.DrawPolyline(mapped, new StrokeStyle(line, width * scale), closed);
            }

            /// <summary>
            /// Dots are filled only, with no stroke, and the radius is scaled like every other
            /// length.
            /// </summary>
            public void Dot(double x, double y, double radius, RgbaColor colour) =>
                surface.DrawCircle(new ScreenPoint(x * scale, y * scale), radius * scale, null, colour);
        }
    }
