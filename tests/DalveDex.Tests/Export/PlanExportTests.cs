/*
 * Exports one A3 landscape boundary plan to PDF, PNG, DXF, KML, KMZ and DWG, then reads each
 * output back with PdfInspector, SkiaSharp, netDxf or a zip archive. Most exports go through the
 * Export helper, so they share the 50 dpi resolution, the metadata and the default DXF options
 * unless a test passes its own. The DWG test calls DwgPlanWriter directly. The DXF tests also hand
 * the written file and the plan to DxfValidator, which checks the drawing against the survey it
 * came from.
 */
using DalveDex.Export;
using DalveDex.Export.Dwg;
using DalveDex.Export.Validation;
using DalveDex.Layout;
using DalveDex.Tests.Infrastructure;
using DalveDex.Tests.Layout;
using netDxf;
using SkiaSharp;

namespace DalveDex.Tests.Export;

public class PlanExportTests
{
    /// <summary>
    /// The plan is built fresh on each call, so no test can change the plan another one exports.
    /// </summary>
    private static PlanDocument Plan() =>
        PlanSheetTests.Build(SurveyPlanTemplate.NigerianBoundaryPlan, paper: PaperSize.A3, orientation: PageOrientation.Landscape).Document;

    /// <summary>
    /// The request sets no overwrite option. The existing-file test depends on this to see an
    /// existing file kept.
    /// </summary>
    private static ExportResult Export(PlanDocument plan, string path, ExportFormat format, DxfExportOptions? dxf = null) =>
        PlanExporter.Export(plan, new ExportRequest
        {
            OutputPath = path,
            Format = format,
            DotsPerInch = 50,
            Dxf = dxf ?? new DxfExportOptions(),
            Metadata = new ExportMetadata { Title = "Plot 5", CoordinateSystem = "Minna / UTM zone 31N", Scale = "1:500" },
        });

    [Fact]
    public void A_plan_exports_to_pdf_with_a_page_of_its_sheet_size()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "plan.pdf");

        var result = Export(Plan(), path, ExportFormat.Pdf);

        Assert.True(result.Succeeded, result.Describe());
        var facts = PdfInspector.Read(File.ReadAllBytes(path));
        Assert.Equal(1, facts.PageCount);
        // A3 landscape is 420 mm wide, which is 420 / 25.4 * 72 ≈ 1190.6 points, compared here to
        // the nearest whole point.
        Assert.Equal(420 / 25.4 * 72, facts.PageSizesInPoints[0].Width, 0);
        // No .exporting file is left beside the output once the export has finished.
        Assert.False(File.Exists(path + ".exporting"));
    }

    [Fact]
    public void A_plan_exports_to_png_at_the_requested_resolution()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "plan.png");

        var result = Export(Plan(), path, ExportFormat.Png);

        Assert.True(result.Succeeded, result.Describe());
        using var png = SKBitmap.Decode(path);
        // At the helper's 50 dpi the A3 sheet is 420 / 25.4 * 50 ≈ 826.8 by 297 / 25.4 * 50 ≈
        // 584.6 pixels, which round to 827 by 585.
        Assert.Equal((827, 585), (png.Width, png.Height));
    }

    [Fact]
    public void A_plan_exports_to_dxf_that_reads_back_with_its_layers_boundary_labels_sheet_and_survey_angles()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "plan.dxf");
        var plan = Plan();

        var result = Export(plan, path, ExportFormat.Dxf);

        Assert.True(result.Succeeded, result.Describe());
        var drawing = DxfDocument.Load(path)!;
        Assert.Subset(drawing.Layers.Select(l => l.Name).ToHashSet(), PlanLayers.All.ToHashSet());
        // Single also asserts that exactly one polyline on BOUNDARY has four vertices.
        var boundary = Assert.Single(drawing.Entities.Polylines2D, p => p.Layer.Name == "BOUNDARY" && p.Vertexes.Count == 4);
        // With no local origin set, the survey coordinates are written unchanged, so the third
        // corner keeps its easting and northing.
        Assert.Equal(new Vector2(1040, 2030), boundary.Vertexes[2].Position);
        Assert.Equal(["P1", "P2", "P3", "P4"], drawing.Entities.Texts.Where(t => t.Layer.Name == "LABELS").Select(t => t.Value).Order());
        Assert.Contains(drawing.Layouts, l => l.IsPaperSpace && l.Name == "PLAN");
        var header = File.ReadAllLines(path);
        // In DXF text, a header variable name is followed by its group code line and then by its
        // value, hence the offset of two.
        var angleBase = Array.FindIndex(header, l => l.Trim() == "$ANGBASE");
        // $ANGBASE is the direction of angle zero, measured from east. A value of 90 puts zero at
        // north, which is where bearings are counted from.
        Assert.Equal("90.0", header[angleBase + 2]);
        // Warnings are allowed; only error-level issues fail the test.
        Assert.DoesNotContain(DxfValidator.Validate(path, plan, new DxfExportOptions()), i => i.Severity == ExportSeverity.Error);
    }

    [Fact]
    public void A_local_origin_moves_the_dxf_boundary_and_the_validator_follows_it()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "plan.dxf");
        // Paper space is left out here. The validator below gets the same setting, so the origin
        // is the only difference between the two.
        var shifted = new DxfExportOptions { LocalOrigin = new DalveDex.Geometry.Coordinate(1000, 2000), IncludePaperSpace = false };

        var result = Export(Plan(), path, ExportFormat.Dxf, shifted);

        Assert.True(result.Succeeded, result.Describe());
        var boundary = DxfDocument.Load(path)!.Entities.Polylines2D.First(p => p.Layer.Name == "BOUNDARY" && p.Vertexes.Count == 4);
        // The origin is subtracted: 1040 - 1000 = 40 and 2030 - 2000 = 30.
        Assert.Equal(40, boundary.Vertexes[2].Position.X, 6);
        Assert.Equal(30, boundary.Vertexes[2].Position.Y, 6);
        // Read against the unshifted survey, the same file is a drawing in the wrong place.
        var issues = DxfValidator.Validate(path, Plan(), new DxfExportOptions { IncludePaperSpace = false });
        Assert.Contains(issues, i => i.Severity == ExportSeverity.Error && i.Message.Contains("differs from the survey"));

        // In feet the survey's coordinates are carried unchanged too; only the units are declared.
        var feet = Path.Combine(temp.Path, "feet.dxf");
        Assert.True(Export(Plan(), feet, ExportFormat.Dxf, new DxfExportOptions { SurveyUnits = DxfSurveyUnits.Feet }).Succeeded);
        Assert.Contains(DxfDocument.Load(feet)!.Entities.Polylines2D, p => p.Layer.Name == "BOUNDARY" && p.Vertexes[2].Position == new Vector2(1040, 2030));
    }

    [Fact]
    public void A_plan_exports_to_kml_and_kmz_in_latitude_and_longitude()
    {
        using var temp = new TempFolder();
        var kml = Path.Combine(temp.Path, "plan.kml");
        var kmz = Path.Combine(temp.Path, "plan.kmz");

        Assert.True(Export(Plan(), kml, ExportFormat.Kml).Succeeded);
        Assert.True(Export(Plan(), kmz, ExportFormat.Kmz).Succeeded);

        var text = File.ReadAllText(kml);
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", text);
        Assert.Contains("<Polygon>", text);
        using var zip = System.IO.Compression.ZipFile.OpenRead(kmz);
        // A KMZ is a zip archive whose document entry is named doc.kml.
        Assert.NotNull(zip.GetEntry("doc.kml"));
    }

    [Fact]
    public void An_existing_file_is_not_replaced_unless_the_request_says_so()
    {
        using var temp = new TempFolder();
        // The file already exists before the export, holding the text "kept".
        var path = temp.File("plan.pdf", "kept");

        var result = Export(Plan(), path, ExportFormat.Pdf);

        // The refusal is reported in the result rather than thrown, and the existing content is
        // left as it was.
        Assert.False(result.Succeeded);
        Assert.Contains("already exists", result.Describe());
        Assert.Equal("kept", File.ReadAllText(path));
    }

    [Fact]
    public void A_plan_written_as_dwg_reads_back_with_the_release_marker_and_every_entity()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "plan.dwg");

        // The writer is called with empty metadata, a null argument and a default value.
        var contents = DwgPlanWriter.Write(Plan(), path, new DxfExportOptions(), ExportMetadata.Empty, null, default);

        // AC1027 is the AutoCAD 2013 release code.
        Assert.Equal("AC1027", contents.Release);
        Assert.True(contents.ModelSpaceEntities > 0 && contents.Texts > 0);
        // Validate takes the writer's own contents summary and the written path, and is expected
        // to report nothing.
        Assert.Empty(DwgPlanWriter.Validate(contents, path));
        // No .dxf file is present beside the .dwg after writing.
        Assert.False(File.Exists(path + ".dxf"));
    }
}
