/*
 * Tests read DXF and DWG files with CadFileReader and turn the result into drawing entities with
 * CadImporter. Reading yields the format, version, unit name, imported entities and a count of
 * skipped entity types; Apply then filters by layer, maps coordinates, adds entities to the
 * drawing and returns a summary. The DWG case is produced by DwgPlanWriter from a plan built in
 * PlanSheetTests, so writer and reader are checked against each other.
 */
using DalveDex.CAD;
using DalveDex.Export;
using DalveDex.Export.Cad;
using DalveDex.Export.Dwg;
using DalveDex.Geometry;
using DalveDex.Layout;
using DalveDex.Tests.Infrastructure;
using DalveDex.Tests.Layout;

namespace DalveDex.Tests.Export;

public class CadImportTests
{
    [Fact]
    public void A_dxf_drawing_is_imported_into_cad_entities_on_prefixed_layers_at_the_offset()
    {
        using var temp = new TempFolder();
        // The entity and block text is DXF group codes and values separated by pipes: a rectangle,
        // a text, a block insert, an ellipse and a spline.
        var path = temp.File("site.dxf", DxfFiles.Text("AC1015", 6,
            DxfFiles.Rectangle("PARCELS", 0, 0, 40, 30)
            + "0|TEXT|8|LABELS|10|5|20|5|40|2|1|Plot 7|50|90|0|INSERT|8|PEGS|2|PEG|10|100|20|200|"
            + "0|ELLIPSE|8|PARCELS|10|200|20|100|11|10|21|0|40|0.5|41|0|42|6.283185307179586|0|SPLINE|8|PARCELS|",
            blocks: "0|BLOCK|2|PEG|10|0|20|0|0|CIRCLE|8|0|10|0|20|0|40|0.5|0|ENDBLK|"));

        var content = CadFileReader.Read(path);
        var drawing = new CadDrawing();
        // The layer set matches regardless of case, since "parcels" still brings in the PARCELS
        // rectangle; only the easting is offset.
        var summary = CadImporter.Apply(drawing, content, new CadImportOptions(new HashSet<string> { "parcels", "LABELS", "PEGS" }, OffsetEasting: 500000));

        Assert.Equal((CadFileFormat.Dxf, "AutoCad2000", "Metres"), (content.Format, content.Version, content.UnitName));
        // The spline is counted as skipped, and the other four entities are the ones imported.
        Assert.Equal(1, content.Skipped["SPLINE"]);
        Assert.Equal(4, summary.Entities);
        Assert.Equal(["CAD-PARCELS", "CAD-LABELS", "CAD-PEGS"], summary.LayersCreated);
        var parcel = Assert.IsType<CadPolygon>(summary.Added[0]);
        // The rectangle's far corner at easting 40 lands at 40 + 500000 = 500040.
        Assert.Equal(500040, parcel.Vertices[2].Easting);
        var label = Assert.IsType<CadText>(summary.Added[1]);
        // The text's 90 degree angle comes through as π/2 radians.
        Assert.Equal(("Plot 7", Math.PI / 2), (label.Text, label.RotationRadians));
        // The block's circle lands at the insert, on the insert's layer.
        var peg = Assert.IsType<CadPolygon>(summary.Added[2]);
        // The PEG block's circle of radius 0.5 sits at the insert's easting 100, so its left edge
        // is 500100 - 0.5.
        Assert.Equal(500100, peg.Bounds.MinEasting + 0.5, 6);
        // An ellipse's points lie around its centre.
        var ellipse = Assert.IsType<CadPolygon>(summary.Added[3]);
        Assert.Equal(500200, (ellipse.Bounds.MinEasting + ellipse.Bounds.MaxEasting) / 2, 1);
        // The ellipse centre (200, 100) keeps its northing because no northing offset is set.
        Assert.Equal(100, (ellipse.Bounds.MinNorthing + ellipse.Bounds.MaxNorthing) / 2, 1);
        Assert.Contains(summary.Added, e => drawing.Entities.Contains(e));
        // The offsets shift the transformed coordinates.
        Assert.Equal(new Coordinate(500200, 2000), CadImporter.Map(new Coordinate(100, 1000), new CadImportOptions(
            new HashSet<string>(), OffsetEasting: 500000, Transform: c => new Coordinate(c.Easting * 2, c.Northing * 2))));
    }

    [Fact]
    public void An_old_r12_dxf_is_read_through_the_second_reader_and_a_dwg_from_the_plan_writer_reads_as_dwg()
    {
        using var temp = new TempFolder();
        var r12 = temp.File("old.dxf", DxfFiles.Text("AC1009", 0, "0|LINE|8|ROADS|10|0|20|0|11|10|21|5|"));
        var dwg = Path.Combine(temp.Path, "plan.dwg");
        DwgPlanWriter.Write(PlanSheetTests.Build(SurveyPlanTemplate.NigerianBoundaryPlan).Document, dwg, new DxfExportOptions(), ExportMetadata.Empty, null, default);

        var old = CadFileReader.Read(r12);
        var plan = CadFileReader.Read(dwg);

        // The old file sets no units, so the unit name reads as Unitless.
        Assert.Equal(("AC1009", "Unitless"), (old.Version, old.UnitName));
        Assert.Equal(("ROADS", 2), (old.Entities[0].Layer, old.Entities[0].Vertices.Count));
        Assert.Equal((CadFileFormat.Dwg, "AC1027"), (plan.Format, plan.Version));
        // The plan's four parcel points come back as a four-vertex polygon on the BOUNDARY layer.
        Assert.Contains(plan.Entities, e => e.Layer == "BOUNDARY" && e.Kind == ImportedCadKind.Polygon && e.Vertices.Count == 4);
    }

    [Fact]
    public void A_dwg_from_another_program_and_a_missing_file_are_reported_as_unreadable()
    {
        using var temp = new TempFolder();
        var foreign = Path.Combine(temp.Path, "survey.dwg");
        // Writes a few bytes that the reader cannot parse as a drawing.
        File.WriteAllBytes(foreign, [.. "AC1032"u8.ToArray(), 0, 0, 0, 0, 1, 0xFF, 0x1A, 0x00]);

        var unreadable = Assert.Throws<CadImportException>(() => CadFileReader.Read(foreign));
        Assert.Contains("could not read this DWG file", unreadable.Message);
        Assert.Throws<CadImportException>(() => CadFileReader.Read(Path.Combine(temp.Path, "none.dxf")));
    }
}
