/*
 * Drives the two DXF readers with files built by DxfFiles: the control-station extractor, which
 * pairs POINT entities with the TEXT or MTEXT labels placed beside them, and the template
 * importer, which turns a drawn sheet into a paper template. Each test writes its files into a
 * fresh TempFolder, so no test sees another's files. The header's $ACADVER and $INSUNITS values
 * set the release and the units, and both readers check these before they read entities.
 */
using DalveDex.Export.ControlDatabase;
using DalveDex.Export.Templates;
using DalveDex.Tests.Infrastructure;

namespace DalveDex.Tests.Export;

public class ControlAndTemplateTests
{
    [Fact]
    public void Control_stations_are_extracted_from_a_dxf_by_their_labels()
    {
        using var temp = new TempFolder();
        // The labels sit a little off their points (0.3 east and 0.2 north). The MTEXT value
        // carries an inline height code that must not reach the name. The third point has no label
        // at all.
        var path = temp.File("controls.dxf", DxfFiles.Text("AC1024", 6,
            "0|POINT|8|CONTROL|10|500000|20|700000|30|0|0|TEXT|8|NAMES|10|500000.3|20|700000|40|1|1|PBC 12|"
            + "0|POINT|8|CONTROL|10|501000|20|700500|30|212.5|0|MTEXT|8|NAMES|10|501000|20|700500.2|40|1|1|{\\H1;XT 3}|"
            + "0|POINT|8|CONTROL|10|502000|20|701000|"));

        var (source, result) = DxfControlExtractor.Import(path);

        // In the DXF standard, AC1024 is the AutoCAD 2010 release code and $INSUNITS 6 is metres.
        Assert.Equal(("AutoCad2010", "Meters"), (source.Version, source.Units));
        Assert.Equal(["PBC 12", "XT 3"], result.Valid.Select(c => c.Name).Order());
        // The elevation comes from the point's group 30 value.
        Assert.Equal(212.5, result.Valid.Single(c => c.Name == "XT 3").Position.Elevation);
        // The third point does not appear in Valid; it is counted here instead.
        Assert.Equal(1, result.UnlabelledPoints);
    }

    [Fact]
    public void A_dxf_older_than_autocad_2000_or_not_a_dxf_is_refused_as_a_format_error()
    {
        using var temp = new TempFolder();
        // AC1009 is the R12 release code, which is older than AutoCAD 2000. The second file is
        // plain text that only has the .dxf extension.
        var r12 = temp.File("old.dxf", DxfFiles.Text("AC1009", 6, "0|POINT|8|C|10|1|20|2|"));
        var text = temp.File("notes.dxf", "control stations\nPBC 1 500000 700000\n");

        Assert.Throws<FormatException>(() => DxfControlExtractor.Read(r12));
        Assert.Throws<FormatException>(() => DxfControlExtractor.Read(text));
        // The template importer refuses the same R12 file, with a message naming the oldest
        // release it accepts.
        Assert.Contains("AutoCAD 2000 or later", Assert.Throws<FormatException>(() => DxfTemplateImporter.Import(r12)).Message);
    }

    [Fact]
    public void A_sheet_drawn_in_millimetres_is_imported_as_a_template_and_saved_to_the_library()
    {
        using var temp = new TempFolder();
        // $INSUNITS 4 declares millimetres. The outer rectangle is the 420 by 297 sheet edge and
        // the inner one is the border 10 mm in, both on layer BORDER.
        var dxf = temp.File("a3 sheet.dxf", DxfFiles.Text("AC1018", 4,
            DxfFiles.Rectangle("BORDER", 0, 0, 420, 297) + DxfFiles.Rectangle("BORDER", 10, 10, 410, 287)
            + "0|TEXT|8|TITLE|62|1|10|20|20|20|40|5|1|SURVEY PLAN|"));
        var library = new SheetTemplateLibrary(Path.Combine(temp.Path, "templates"));

        var result = library.ImportDxf(dxf);

        var template = result.Template;
        // The uncertainty notes are passed as the failure message, so a failing run shows why
        // confirmation was asked for.
        Assert.False(result.NeedsConfirmation, string.Join(" ", result.Uncertain));
        Assert.Equal(("A3", 420d, 297d, "Millimetres"), (template.PaperName, template.PaperWidthMillimetres, template.PaperHeightMillimetres, template.SourceUnits));
        // Region X is a fraction of the sheet width. The inner border at 10 mm is 10 / 420 ≈
        // 0.0238, and the expected value lies 0.01 beyond it, about 0.0338.
        Assert.Equal(10 / 420d + 0.01, template.Regions[0].X, 6);
        var title = Assert.Single(template.Entities, e => e.Text == "SURVEY PLAN");
        // DXF colour index 1 comes out as red in hex. The height of 5 stays 5 because the drawing
        // is already in millimetres.
        Assert.Equal(("#FF0000", 5d), (title.Colour, title.TextHeightMillimetres));
        Assert.Equal(template.Id, Assert.Single(library.List()).Id);
    }

    [Fact]
    public void A_drawing_with_no_border_or_units_needs_confirmation_and_one_at_ground_size_is_refused()
    {
        using var temp = new TempFolder();
        // $INSUNITS 0 states no units. The drawing has only a line and a circle, with no rectangle
        // that could serve as a border.
        var plain = temp.File("plain.dxf", DxfFiles.Text("AC1018", 0, "0|LINE|8|0|10|0|20|0|11|297|21|210|0|CIRCLE|8|0|10|148|20|105|40|5|"));
        // A 500 by 100 rectangle in metres is ground, not a sheet, so the import fails instead of
        // asking for confirmation.
        var ground = temp.File("ground.dxf", DxfFiles.Text("AC1018", 6, DxfFiles.Rectangle("0", 0, 0, 500, 100)));

        var result = DxfTemplateImporter.Import(plain);

        Assert.True(result.NeedsConfirmation);
        Assert.Contains(result.Uncertain, u => u.Contains("does not state its units"));
        Assert.Contains(result.Uncertain, u => u.Contains("No inner border"));
        Assert.Contains("far larger than any sheet", Assert.Throws<FormatException>(() => DxfTemplateImporter.Import(ground)).Message);
    }
}
