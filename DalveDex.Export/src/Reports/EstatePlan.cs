using System.Globalization;
using DalveDex.CAD.Estate;
using DalveDex.Export.Dxf;
using DalveDex.Rendering;
using DalveDex.Rendering.Skia;
using netDxf;
using netDxf.Header;
using netDxf.Tables;
using netDxf.Units;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using SkiaSharp;
using TextStyle = DalveDex.Rendering.TextStyle;

namespace DalveDex.Export.Reports;
/// <summary>Print plan of an estate layout. A title block, scale, roads and every numbered plot are drawn at a rounded scale that fits the page.</summary>
public sealed class EstatePlan
{
    private readonly EstateLayout layout;
    private readonly NetTopologySuite.Geometries.Geometry boundary, roads, reserved;
    private readonly List<(EstatePlot Plot, Polygon Polygon)> plots;
    private readonly double mmPerMetre, left, top;

    /// <summary>Prepares the drawing and chooses a scale that fits the page.</summary>
    /// <param name="layout">A generated estate.</param><param name="width">Print width in millimetres. Default A3 landscape.</param><param name="height">Print height in millimetres.</param>
    public EstatePlan(EstateLayout layout, double width = 420, double height = 297)
    {
        ArgumentNullException.ThrowIfNull(layout);
        this.layout = layout;
        Width = width;
        Height = height;
        var reader = new WKTReader();
        boundary = reader.Read(layout.BoundaryWkt);
        // Access roads are preferred when present; otherwise the full road network is drawn.
        roads = reader.Read(string.IsNullOrWhiteSpace(layout.AccessRoadsWkt) ? layout.RoadsWkt : layout.AccessRoadsWkt);
        reserved = reader.Read(layout.ReservedWkt);
        plots = layout.Plots.Select(p => (p, (Polygon)reader.Read(p.Wkt))).ToList();
        var box = boundary.EnvelopeInternal;
        // Scale in ground metres per print metre: the boundary must fit the page less 30 mm of
        // width and 65 mm of height kept for margins and text. A 600 m wide, 300 m tall boundary
        // on A3 gives max(600/390, 300/232) × 1000 ≈ 1538.
        double required = Math.Max(box.Width / (width - 30), box.Height / (height - 65)) * 1000;
        // Rounds up to the next hundred so the printed scale is a round figure and still fits;
        // 1538 becomes 1:1600.
        Denominator = (int)(Math.Ceiling(required / 100) * 100);
        // Millimetres of print per ground metre. The floor of 100 keeps a degenerate or zero-size
        // boundary from dividing by zero, so such a plan is drawn at 1:100 at most.
        mmPerMetre = 1000.0 / Math.Max(100, Denominator);
        left = (width - box.Width * mmPerMetre) / 2;
        // Centres the drawing in the space between the 35 mm title band and the 30 mm left below
        // it for the footer.
        top = 35 + (height - 65 - box.Height * mmPerMetre) / 2;
    }
    /// <summary>Gets the print width in millimetres.</summary>
    public double Width { get; }
    /// <summary>Gets the print height in millimetres.</summary>
    public double Height { get; }
    /// <summary>Gets the actual denominator.</summary>
    public int Denominator { get; }
    /// <summary>Converts a print millimetre position to grid coordinates.</summary>
    /// <param name="xMillimetres">The print x millimetres.</param><param name="yMillimetres">The print y millimetres.</param><returns>The grid coordinate.</returns>
    public DalveDex.Geometry.Coordinate GroundAt(double xMillimetres, double yMillimetres) { var box = boundary.EnvelopeInternal; return new DalveDex.Geometry.Coordinate(box.MinX + (xMillimetres - left) / mmPerMetre, box.MaxY - (yMillimetres - top) / mmPerMetre); }
    /// <summary>Draws the plan into any DalveDex drawing surface. <paramref name="selected"/> highlights a plot number.</summary>
    /// <param name="surface">The destination surface.</param><param name="k">The factor converting millimetres to surface units.</param><param name="selected">A 1-based plot number to highlight; omit or supply zero for none.</param>
    public void Render(IDrawingSurface surface, double k, int selected = -1)
    {
        ArgumentNullException.ThrowIfNull(surface);
        surface.Clear(DalveDex.Core.Styling.RgbaColor.White);
        var box = boundary.EnvelopeInternal;
        // Maps ground metres to surface units. Print y grows downward, so northing is measured
        // down from the envelope's top edge.
        ScreenPoint P(Coordinate p) => new((left + (p.X - box.MinX) * mmPerMetre) * k, (top + (box.MaxY - p.Y) * mmPerMetre) * k);
        void Line(NetTopologySuite.Geometries.Geometry g, string layer, string colour, double weight)
        {
            using var _ = surface.BeginLayer(layer);
            foreach (var poly in EstateGenerator.Polygons(g))
            {
                surface.DrawPolyline([.. poly.ExteriorRing.Coordinates.Select(P)], new DalveDex.Rendering.StrokeStyle(DalveDex.Core.Styling.RgbaColor.Parse(colour), weight * k), true);
                for (int h = 0; h < poly.NumInteriorRings; h++) surface.DrawPolyline([.. poly.GetInteriorRingN(h).Coordinates.Select(P)], new DalveDex.Rendering.StrokeStyle(DalveDex.Core.Styling.RgbaColor.Parse(colour), weight * k), true);
            }
        }
        Line(boundary, "ESTATE-ORIGINAL-BOUNDARY", "#C62828", .5);
        Line(roads, "ESTATE-ROADS", "#555555", .35);
        Line(reserved, "ESTATE-RESERVED", "#2E7D32", .25);
        foreach (var item in plots)
        {
            var plot = item.Plot; var polygon = item.Polygon;
            // Only a plot whose number equals selected is highlighted, so the default of -1 and
            // zero both highlight nothing.
            Line(polygon, "ESTATE-PLOTS", plot.Number == selected ? "#E65100" : "#1428C8", plot.Number == selected ? .7 : .25);
            using (surface.BeginLayer("ESTATE-LABELS"))
            {
                // Clearance is the print distance from the interior point to the plot edge, used
                // to keep labels inside small plots.
                var centre = polygon.InteriorPoint; double clearance = centre.Distance(polygon.Boundary) * mmPerMetre;
                // Text height is capped at 2.4 mm and shrinks to a third of the clearance.
                string label = $"PLOT {plot.Number}"; double size = Math.Min(2.4, clearance / 3);
                // Plots too small for 0.65 mm text get no label at all.
                if (size >= .65)
                {
                    surface.DrawText(P(centre.Coordinate), label, new TextStyle(DalveDex.Core.Styling.RgbaColor.Black, size * k, TextAnchor.Centre, Bold: true));
                    // The area line sits 3 mm below the number and is drawn only where there is
                    // more than 7 mm of room.
                    if (clearance > 7) { var pp = P(centre.Coordinate); surface.DrawText(new(pp.X, pp.Y + 3 * k), $"{plot.Area:F2} m²", new TextStyle(DalveDex.Core.Styling.RgbaColor.Black, 1.8 * k, TextAnchor.Centre)); }
                }
            }
        }
        using (surface.BeginLayer("ESTATE-DIMENSIONS"))
        {
            surface.DrawText(new(12 * k, 12 * k), $"ESTATE LAYOUT  —  1:{Denominator}", new TextStyle(DalveDex.Core.Styling.RgbaColor.Black, 4 * k, Bold: true));
            surface.DrawText(new(12 * k, 19 * k), layout.Crs, new TextStyle(DalveDex.Core.Styling.RgbaColor.Black, 2.5 * k));
            surface.DrawText(new(12 * k, 26 * k), $"Plots {plots.Count} | Boundary {layout.OriginalArea:F2} m² | Roads {layout.RoadArea:F2} m² | {layout.Options.ReservedCategory} {layout.ReservedArea:F2} m²", new TextStyle(DalveDex.Core.Styling.RgbaColor.Black, 2.4 * k));
            surface.DrawText(new(12 * k, (Height - 10) * k), "PROPOSED LAYOUT — requires surveyor review and applicable planning approval. See plot schedule for coordinates/dimensions.", new TextStyle(DalveDex.Core.Styling.RgbaColor.Black, 2.2 * k));
        }
    }
    /// <summary>Writes a one-page print PDF.</summary>
    /// <param name="output">The destination stream.</param>
    public void WritePdf(Stream output)
    {
        // PDF units are points, 72 per inch, so this converts millimetres to points.
        double k = DalveDex.Layout.PageUnits.PointsPerInch / DalveDex.Layout.PageUnits.MillimetresPerInch;
        using var document = SKDocument.CreatePdf(output);
        using (var surface = new SkiaDrawingSurface(document.BeginPage((float)(Width * k), (float)(Height * k)), new(Width * k, Height * k))) Render(surface, k);
        document.EndPage(); document.Close();
    }
    /// <summary>Writes a PNG.</summary>
    /// <param name="output">The destination stream.</param><param name="dpi">Output resolution in dots per inch.</param>
    public void WritePng(Stream output, double dpi = 150)
    {
        // Pixels per millimetre at the chosen resolution; an A3 page at 150 dpi is about 2481 ×
        // 1754 pixels.
        double k = dpi / DalveDex.Layout.PageUnits.MillimetresPerInch; int w = checked((int)Math.Ceiling(Width * k)), h = checked((int)Math.Ceiling(Height * k));
        // Caps the bitmap at 100 million pixels so a high resolution cannot exhaust memory.
        if ((long)w * h > 100_000_000) throw new ArgumentException("Choose a lower resolution.", nameof(dpi));
        using var bitmap = SKSurface.Create(new SKImageInfo(w, h));
        using (var surface = new SkiaDrawingSurface(bitmap.Canvas, new(w, h))) Render(surface, k);
        using var image = bitmap.Snapshot(); using var data = image.Encode(SKEncodedImageFormat.Png, 100); data.SaveTo(output);
    }
    /// <summary>Writes the estate as an AutoCAD DXF in ground metres.</summary>
    /// <param name="path">The destination DXF path.</param>
    public void WriteDxf(string path)
    {
        var doc = new DxfDocument(DxfVersion.AutoCad2013) { DrawingVariables = { InsUnits = DrawingUnits.Meters } };
        var layers = new[] { "ESTATE-ORIGINAL-BOUNDARY", "ESTATE-PLOTS", "ESTATE-ROADS", "ESTATE-LABELS", "ESTATE-RESERVED", "ESTATE-DIMENSIONS" }.ToDictionary(n => n, n => new Layer(n), StringComparer.Ordinal);
        foreach (var layer in layers.Values) doc.Layers.Add(layer);
        var box = boundary.EnvelopeInternal;
        // Rendering at k = 1 keeps surface units in print millimetres; dividing by mmPerMetre and
        // offsetting from the envelope corner turns them back into ground metres.
        using var surface = new DxfDrawingSurface(new(Width, Height), layers, 1 / mmPerMetre, new(box.MinX - left / mmPerMetre, box.MaxY + top / mmPerMetre), false);
        Render(surface, 1);
        doc.Entities.Add(surface.Entities);
        // Save reports failure by returning false, which is turned into an exception here.
        if (!doc.Save(path)) throw new IOException("DXF could not be written.");
    }
    /// <summary>Writes a subdivision schedule and every boundary vertex with the bearing and distance to the next vertex.</summary>
    /// <param name="output">The destination text writer.</param>
    public void WriteCsv(TextWriter output)
    {
        output.WriteLine("Plot,Type,Area_m2,Area_ft2,Area_acres,Perimeter_m,Frontage_m,Road_access,Width_m,Depth_m,Vertex,Easting,Northing,Bearing_degrees,Distance_m");
        foreach (var item in plots)
        {
            var plot = item.Plot;
            var c = item.Polygon.ExteriorRing.Coordinates;
            // The exterior ring repeats its first vertex at the end, so each pass runs from one
            // vertex to the next and the last leg closes the ring.
            for (int i = 0; i < c.Length - 1; i++)
            {
                double dx = c[i + 1].X - c[i].X, dy = c[i + 1].Y - c[i].Y;
                // Atan2 takes east before north, giving a bearing clockwise from grid north;
                // adding 360 and taking the remainder keeps it in 0 to under 360.
                double bearing = (Math.Atan2(dx, dy) * 180 / Math.PI + 360) % 360;
                // 0.09290304 is the square metres in a square foot and 4046.8564224 those in an
                // acre. Width and depth are left empty for irregular plots.
                output.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{plot.Number},{(plot.Irregular ? "Irregular" : "Regular")},{plot.Area:R},{plot.Area / ParcelData.SquareMetresPerSquareFoot:R},{plot.Area / 4046.8564224:R},{plot.Perimeter:R},{plot.Frontage:R},{plot.HasRoadAccess},{(plot.Irregular ? string.Empty : layout.Options.Width.ToString("R", CultureInfo.InvariantCulture))},{(plot.Irregular ? string.Empty : layout.Options.Depth.ToString("R", CultureInfo.InvariantCulture))},{i + 1},{c[i].X:R},{c[i].Y:R},{bearing:R},{double.Hypot(dx, dy):R}"));
            }
        }
    }
}
