/*
 * Writes parcel, composite and estate outputs and reads them back: PDFs with PdfPig to count
 * pages, DXF with netDxf, PNG with SkiaSharp, and CSV as text. The Parcel helper builds a
 * rectangle, and Composite places three of them along one northing; the composite tests rely on
 * those exact gaps. Each report object states its own PageCount, and the PDF tests compare that
 * against the count PdfPig finds in the written bytes.
 */
using DalveDex.CAD.Estate;
using DalveDex.Export.Reports;
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Tests.Infrastructure;
using netDxf;
using netDxf.Units;
using SkiaSharp;
using UglyToad.PdfPig;

namespace DalveDex.Tests.Export;

public class ReportTests
{
    private const string Crs = "Minna / UTM zone 31N";

    /// <summary>
    /// Corners A to D run anticlockwise from the south-west corner, width metres east (40 by
    /// default) and 30 m north. The default area is therefore 40 * 30 = 1200 m².
    /// </summary>
    private static ParcelData Parcel(string plan, double east, double north, double width = 40) => ParcelData.Create(new ParcelInfo
    {
        PlanNumber = plan,
        CoordinateSystem = Crs,
        Surveyor = "B. Surveyor",
        Points =
        [
            new("A", new Coordinate(east, north)), new("B", new Coordinate(east + width, north)),
            new("C", new Coordinate(east + width, north + 30)), new("D", new Coordinate(east, north + 30)),
        ],
    });

    /// <summary>
    /// Plot 1 spans eastings 500000 to 500040 and Plot 2 starts at 500040, so the two share a side.
    /// Plot 3 starts at 500240, which is 160 m east of Plot 2's east side at 500080.
    /// </summary>
    private static SpatialComposite Composite() => new(
    [
        new CompositeParcel("Plot 1", Parcel("LA/1", 500000, 700000)),
        new CompositeParcel("Plot 2", Parcel("LA/2", 500040, 700000)),
        new CompositeParcel("Plot 3", Parcel("LA/3", 500240, 700000)),
    ]);

    private static int Pages(MemoryStream pdf)
    {
        // ToArray copies the whole buffer whatever the stream's position, so the stream does not
        // need rewinding before it is opened.
        using var document = PdfDocument.Open(pdf.ToArray());
        return document.NumberOfPages;
    }

    [Fact]
    public void A_parcel_report_is_written_to_pdf()
    {
        var parcel = Parcel("LA/1", 500000, 700000);
        var model = new ParcelReportModel
        {
            Parcel = parcel,
            Subtitle = parcel.Info.Label,
            Generated = "2 January 2026",
            Version = "1.0",
            Summary = "A rectangular plot.",
            Location = [("State", "Lagos")],
            Areas = [("Area", parcel.AreaTexts().Sqm)],
            Technical = [("Coordinate system", Crs)],
            Tables = [new ReportTable("Coordinates", ["Point", "Easting", "Northing"], [20, 40, 40], [false, true, true],
                [.. parcel.Content.Points.Select(p => new[] { p.Id, ParcelData.N(p.Position.Easting, 3), ParcelData.N(p.Position.Northing, 3) })])],
            Note = ParcelReportModel.DefaultNote,
        };
        using var pdf = new MemoryStream();

        var report = ParcelReportDocument.Create(model);
        report.WritePdf(pdf);

        // The area text uses a thousands separator and three decimals.
        Assert.Equal("1,200.000 m²", parcel.AreaTexts().Sqm);
        Assert.Equal(report.PageCount, Pages(pdf));
    }

    [Fact]
    public void Parcels_that_share_a_side_touch_and_a_far_one_is_disjoint_with_a_bearing_to_it()
    {
        var pairs = Composite().Analyse();

        var touching = pairs.Single(p => p.A.Name == "Plot 1" && p.B.Name == "Plot 2");
        var apart = pairs.Single(p => p.A.Name == "Plot 2" && p.B.Name == "Plot 3");
        // A touching pair carries no bearing; the disjoint pair below does.
        Assert.Equal((ParcelRelation.Touching, null), (touching.Relation, touching.Bearing));
        Assert.Equal(ParcelRelation.Disjoint, apart.Relation);
        Assert.Equal(160, apart.DistanceMetres, 6);
        // Plot 3 lies due east of Plot 2, so the bearing is 90°.
        Assert.Equal(90, apart.Bearing!.Value.Degrees, 6);
    }

    [Fact]
    public void A_composite_report_is_written_to_pdf_and_its_sheet_to_dxf_upright_in_millimetres()
    {
        using var temp = new TempFolder();
        using var pdf = new MemoryStream();
        var dxf = Path.Combine(temp.Path, "composite.dxf");
        var composite = Composite();

        var report = CompositeReportDocument.Create(composite, new CompositeReportDetails { Project = "Ikeja", Surveyor = "B. Surveyor" });
        report.WritePdf(pdf);
        // The sheet is 420 by 297, the A3 landscape size in millimetres, which is also the unit
        // the DXF declares.
        new CompositeSheet { Width = 420, Height = 297, Items = [.. composite.Parcels.Select(p => new CompositeItem(p.Data))], Title = "Composite Plan" }
            .WriteDxf(dxf);

        Assert.Equal(report.PageCount, Pages(pdf));
        var drawing = DxfDocument.Load(dxf)!;
        Assert.Equal(DrawingUnits.Millimeters, drawing.DrawingVariables.InsUnits);
        // The title sits in the header band at the top of the sheet, so y runs up the page.
        var title = Assert.Single(drawing.Entities.Texts, t => t.Value == "COMPOSITE PLAN");
        // The title is written in upper case, and its y must fall within the top 32 units of the
        // 297-unit sheet.
        Assert.InRange(title.Position.Y, 297 - 32, 297);
        Assert.Equal(3, drawing.Entities.Polylines2D.Count(p => p.Layer.Name == "BOUNDARY"));
    }

    [Fact]
    public void An_estate_plan_is_written_to_pdf_png_dxf_in_ground_metres_and_csv()
    {
        using var temp = new TempFolder();
        Coordinate[] boundary = [new(0, 0), new(120, 0), new(120, 80), new(0, 80)];
        // The boundary is 120 by 80 m, with one two-point line along its south edge that runs 10 m
        // past each side. Only the first generated layout is used.
        var layout = EstateGenerator.Generate(EstateGenerator.Boundary(boundary), "Minna / Nigeria Mid Belt", new EstateOptions(), [[new(-10, 0), new(130, 0)]])[0];
        var plan = new EstatePlan(layout);
        using var pdf = new MemoryStream();
        using var png = new MemoryStream();
        using var csv = new StringWriter();
        var dxf = Path.Combine(temp.Path, "estate.dxf");

        plan.WritePdf(pdf);
        plan.WritePng(png, 50);
        plan.WriteDxf(dxf);
        plan.WriteCsv(csv);

        Assert.Equal(1, Pages(pdf));
        // Writing left the stream at its end, so it is rewound before SkiaSharp decodes it.
        png.Position = 0;
        using var image = SKBitmap.Decode(png);
        // This is the same pixel size as the A3 plan at 50 dpi, 827 by 585.
        Assert.Equal((827, 585), (image.Width, image.Height));
        var drawing = DxfDocument.Load(dxf)!;
        var plots = drawing.Entities.Polylines2D.Where(p => p.Layer.Name == "ESTATE-PLOTS").ToList();
        Assert.Equal(layout.Plots.Count, plots.Count);
        // Plot vertices stay in ground metres inside the 120 by 80 boundary, with 1 mm of slack
        // for rounding.
        Assert.All(plots.SelectMany(p => p.Vertexes), v => Assert.True(v.Position.X is > -0.001 and < 120.001 && v.Position.Y is > -0.001 and < 80.001));
        var rows = csv.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("Plot,Type,Area_m2", rows[0]);
        // After the header row, the CSV holds four rows per plot.
        Assert.Equal(layout.Plots.Count * 4, rows.Length - 1);
    }
}
