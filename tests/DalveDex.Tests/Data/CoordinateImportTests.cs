/*
 * Covers turning coordinate text into SurveyPoints. CoordinateImporter.Preview guesses the
 * delimiter, header row and column roles; Import applies that mapping and reports issues by file
 * line. ColumnMapping allows one role per column. TryParseNumber accepts a decimal comma but not
 * grouping, and DelimitedTextReader honours quotes. CoordinateTextParser reads pasted free text
 * into records marked included, changed or uncertain, and ToSurveyPoints turns the included ones
 * into points.
 */
using DalveDex.Data.Import;
using DalveDex.Data.Validation;
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Tests.Infrastructure;

namespace DalveDex.Tests.Data;

public class CoordinateImportTests
{
    [Fact]
    public void A_delimited_file_imports_through_its_column_mapping_and_reports_bad_rows()
    {
        using var folder = new TempFolder();
        // The semicolon file has a header row. A1 is complete. A2 has a bad easting and is
        // dropped. A3 has a decimal-comma easting and a non-numeric height, so it keeps no
        // elevation. A4 is short a column.
        var path = folder.File("pts.csv", "Code;Point No;Northing;Easting;RL\nPEG;A1;6374210.88;356890.12;512.4\nPEG;A2;6374300;abc;\nPEG;A3;6374250;356990,5;high\nPEG;A4\n");

        var preview = CoordinateImporter.Preview(path);
        var result = CoordinateImporter.Import(preview.Path, preview.Mapping, preview.Delimiter);

        Assert.Equal(';', preview.Delimiter);
        // TotalRows counts the four data rows and excludes the header.
        Assert.Equal(4, preview.TotalRows);
        Assert.Equal([ColumnRole.Description, ColumnRole.PointId, ColumnRole.Northing, ColumnRole.Easting, ColumnRole.Elevation],
            Enumerable.Range(0, 5).Select(preview.Mapping.RoleOf));
        Assert.Equal(
            [new SurveyPoint("A1", new Coordinate(356890.12, 6374210.88, 512.4), SurveyPointKind.Boundary, "PEG"),
             new SurveyPoint("A3", new Coordinate(356990.5, 6374250), SurveyPointKind.Boundary, "PEG")],
            result.Points);
        Assert.Equal(
            ["Line 3: 'abc' is not a number that can be read as an easting.",
             "Line 4: 'high' is not a number, so this point is imported without an elevation.",
             "Line 5: This row does not have as many columns as the rest of the file."],
            result.Report.Issues.Take(3).Select(i => i.ToString()));
        Assert.Equal(2, result.Report.ErrorCount);
    }

    [Fact]
    public void An_unrecognised_header_is_still_skipped_and_a_headerless_file_keeps_its_first_row()
    {
        using var folder = new TempFolder();
        // Unrecognised header names still count as a header row. A space-separated file with no
        // header keeps its first row and is given generated headers "Column 1" onward.
        var named = CoordinateImporter.Preview(folder.File("a.txt", "a\tb\tc\n1\t500100.5\t700200.5\n"));
        var bare = CoordinateImporter.Preview(folder.File("b.txt", "1 500100.5 700200.5\n2 500110.5 700210.5\n"));

        Assert.True(named.Mapping.HasHeaderRow);
        Assert.Equal("1", Assert.Single(CoordinateImporter.Import(named.Path, named.Mapping, named.Delimiter).Points).Id);
        Assert.False(bare.Mapping.HasHeaderRow);
        Assert.Equal(["1", "2"], CoordinateImporter.Import(bare.Path, bare.Mapping, bare.Delimiter).Points.Select(p => p.Id));
        Assert.Equal(["Column 1", "Column 2", "Column 3"], bare.Headers);
    }

    [Fact]
    public void A_column_holds_one_role_and_an_incomplete_mapping_is_refused()
    {
        var mapping = new ColumnMapping();
        mapping.Assign(ColumnRole.Easting, 1);
        // Assigning column 1 to Northing takes it away from Easting. The easting then has no
        // column, and ImportRows refuses with a message naming it.
        mapping.Assign(ColumnRole.Northing, 1);

        Assert.Null(mapping.IndexOf(ColumnRole.Easting));
        var refused = Assert.Throws<InvalidOperationException>(() => CoordinateImporter.ImportRows([new TextRow(1, ["1", "2"])], mapping));
        Assert.Equal("Choose which column holds the easting.", refused.Message);
    }

    [Fact]
    public void Numbers_take_a_decimal_comma_but_never_thousands_grouping()
    {
        // A single comma is read as the decimal separator.
        Assert.True(CoordinateImporter.TryParseNumber(" 7654321,428 ", out var comma));
        Assert.Equal(7654321.428, comma);
        // Several commas, or a comma alongside a dot, are read as grouping and refused.
        Assert.False(CoordinateImporter.TryParseNumber("7,654,321.428", out _));
        Assert.False(CoordinateImporter.TryParseNumber("1,234,567", out _));
        // 1e400 overflows a double and is refused.
        Assert.False(CoordinateImporter.TryParseNumber("1e400", out _));
        Assert.Equal(',', DelimitedTextReader.ReadText("\"A, B\",1,2\nC,3,4").Delimiter);
        // The quoted "A, B" stays one field, and the comma is still detected as the delimiter.
        Assert.Equal(["A, B", "1", "2"], DelimitedTextReader.ReadText("\"A, B\",1,2\nC,3,4").Rows[0].Fields);
    }

    [Fact]
    public void Pasted_text_becomes_points_with_the_unclear_line_held_back()
    {
        // "Pt 1" gives id 1 with an elevation. The E=/N= line has no id and is numbered P02. The
        // blank line and the lone "12" are ignored (two lines). "7" keeps its id. The fifth line
        // has text between its numbers, so it is uncertain and held back.
        var result = CoordinateTextParser.Parse("Pt 1  356890.12 6374210.88 512.40\nE=356900 N=6374220\n\n7 356910 6374230\n356920 fence 6374240\n12");

        Assert.True(result.HasUncertain);
        var bad = Assert.Single(result.Records, r => !r.IncludedByDefault);
        Assert.Equal((5, TextRecordStatus.Uncertain), (bad.LineNumber, bad.Status));
        Assert.Contains("separated by text", bad.Message);
        Assert.Equal(2, result.IgnoredLineCount);
        Assert.Equal(
            [new SurveyPoint("1", new Coordinate(356890.12, 6374210.88, 512.4)),
             new SurveyPoint("P02", new Coordinate(356900, 6374220)),
             new SurveyPoint("7", new Coordinate(356910, 6374230))],
            CoordinateTextParser.ToSurveyPoints([.. result.Records.Where(r => r.IncludedByDefault)], treatRepeatAsClosure: true));
    }

    [Fact]
    public void Pasted_text_follows_a_northing_first_heading_and_flags_what_it_changed_or_doubts()
    {
        // The "Northing Easting" heading makes the parser swap the number order and say so in
        // ColumnOrderNote. A repeated E keeps its last value and marks the record Changed. A
        // northing 100 km from its neighbours is flagged with the "50 km" message. A line of four
        // numbers is flagged. The final line repeats the first and is detected as the closing
        // point.
        var result = CoordinateTextParser.Parse("""
            Northing Easting
            6374210 356890
            6374220 356900
            E=356910 E=356911 N=6374230
            6474210 356890
            1 2 3 4
            6374210 356890
            """);

        Assert.NotNull(result.ColumnOrderNote);
        Assert.Equal((356890d, 6374210d), (result.Records[0].X!.Value, result.Records[0].Y!.Value));
        Assert.Equal((TextRecordStatus.Changed, 356911d), (result.Records[2].Status, result.Records[2].X!.Value));
        Assert.Equal("E appears twice", result.Records[2].Message);
        Assert.Contains("50 km", result.Records[3].Message);
        Assert.Contains("4 numbers", result.Records[4].Message);
        Assert.True(result.ClosingPointDetected);
        // With the repeat treated as a closure, the included records give three points.
        Assert.Equal(3, CoordinateTextParser.ToSurveyPoints([.. result.Records.Where(r => r.IncludedByDefault)], treatRepeatAsClosure: true).Count);
    }
}
