/*
 * Tests ControlDatabaseImport. FromCsv turns text lines into source points and labels and reports
 * bad lines by line number. Build then matches labels to points, merges exact duplicates and holds
 * back controls that are far off, unclassified, conflicting or unmatched. The results feed the
 * extent and the text report.
 */
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Tests.Survey;

public class ControlDatabaseImportTests
{
    [Fact]
    public void A_csv_becomes_controls_with_duplicates_merged_and_a_far_control_held_back()
    {
        // A header follows by 20 PBC controls stepped 50 m east and 30 m north, with heights 101
        // to 120.
        List<string> lines = ["Control, East, North, Height"];
        for (var i = 1; i <= 20; i++)
        {
            lines.Add($"PBC {i},{500000 + i * 50},{700000 + i * 30},{100 + i}");
        }
        // This line repeats PBC 1 exactly, so it is merged and PBC 1 gets two copies.
        lines.Add("PBC 1,500050,700030,101");
        lines.Add("XT 9,990000,700000");
        lines.Add("BM1,500500,700500");
        lines.Add("XT 10,not a number,1");

        var (points, labels) = ControlDatabaseImport.FromCsv(lines, out var problems);
        var result = ControlDatabaseImport.Build(points, labels);

        Assert.Equal(["Line 25: \"XT 10\" has no valid coordinate."], problems);
        // There are 21 controls: the 20 PBC ones plus XT 9. Only the PBC ones count as valid, and
        // BM1 stays unclassified.
        Assert.Equal(21, result.Controls.Count);
        Assert.Equal(20, result.Valid.Count());
        Assert.Equal(1, result.DuplicatesCollapsed);
        Assert.Equal(2, result.Controls.Single(c => c.Name == "PBC 1").Copies);
        Assert.Equal("XT 9", Assert.Single(result.Suspicious).Name);
        Assert.Equal("BM1", Assert.Single(result.Unclassified).Text);
        Assert.Equal(101, result.Controls.Single(c => c.Name == "PBC 1").Position.Elevation);
        // The largest easting is 500000 + 20 × 50 = 501000; the far easting of XT 9 is kept out of
        // the extent.
        Assert.Equal(501000, result.Extent!.Value.MaxEasting);
        var report = result.Report("Control database", "controls.csv", "Minna / Nigeria Mid Belt");
        Assert.Contains("Total valid controls: 20", report);
        Assert.Contains("Suspicious coordinates:             1", report);
    }

    [Fact]
    public void One_name_at_two_places_is_a_conflict_and_a_name_with_no_point_is_unmatched()
    {
        var a = new Coordinate(1000, 1000);
        var b = new Coordinate(2000, 2000);
        // The third point has no label near it, so UnlabelledPoints is 1.
        SourcePoint[] points = [new(a, "PTS", "POINT"), new(b, "PTS", "POINT"), new(new Coordinate(3000, 3000), "PTS", "POINT")];
        SourceLabel[] labels =
        [
            new("YT 5", a.Offset(0.3, 0), "TXT", "TEXT"),
            new("yt5", b, "TXT", "MTEXT"),
            new("ZTT 7", new Coordinate(5000, 5000), "TXT", "TEXT"),
        ];

        var result = ControlDatabaseImport.Build(points, labels);

        Assert.Equal(2, result.Conflicts.Count());
        Assert.Empty(result.Valid);
        Assert.Null(result.Extent);
        Assert.Equal("ZTT 7", Assert.Single(result.Unmatched).Text);
        Assert.Equal(1, result.UnlabelledPoints);
        Assert.Equal("POINT+TEXT", result.Controls[0].SourceEntityType);
        Assert.Equal(ControlOrder.Second, result.Controls[0].Class.Order);
    }
}
