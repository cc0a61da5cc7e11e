/*
 * Exercises the control-point database file. A CSV is parsed by ControlDatabaseImport, and Replace
 * writes it along with a version number and source information. The store then reads back
 * controls, rejected labels and a text report, and reviews one of a duplicate pair. It exports
 * CSV, raises the version on re-import, and refuses writes when opened read-only.
 */
using DalveDex.Data.ControlDatabase;
using DalveDex.Survey.Control;
using DalveDex.Tests.Infrastructure;

namespace DalveDex.Tests.Data;

public class ControlDatabaseStoreTests
{
    private const string Crs = "Minna / Nigeria Mid Belt";

    [Fact]
    public void An_import_fills_the_database_which_reads_back_reviews_and_exports()
    {
        using var folder = new TempFolder();
        // PBC 1 appears twice with identical values and becomes one control with Copies 2. PBC 2
        // has no height, so its elevation is null. PBC 3 appears at two places and is kept as two
        // controls flagged as duplicates. BM1 ends up rejected as Unclassified.
        var csv = folder.File("controls.csv", "Control, East, North, Height\nPBC 1,500050,700030,101\nPBC 1,500050,700030,101\nPBC 2,500100,700060\n" +
            "PBC 3,500150,700090,103\nPBC 3,500900,700900\nBM1,500500,700500\n");
        // The path lies in a "data" subfolder that does not exist yet. Before any Replace, Info is
        // null and Controls is empty.
        var store = new ControlDatabaseStore(Path.Combine(folder.Path, "data", ControlDatabaseStore.FileName));
        Assert.Null(store.Info());
        Assert.Empty(store.Controls());

        var (points, labels) = ControlDatabaseImport.FromCsv(File.ReadLines(csv), out _);
        var info = store.Replace(ControlDatabaseImport.Build(points, labels), "Controls", csv, Crs);

        // The first Replace gives version 1. PointCount 2 matches the report's count of valid
        // controls. The source hash is a 64-character SHA-256 hex string.
        Assert.Equal((1, 2, "controls.csv", 64), (info.Version, info.PointCount, info.SourceFile, info.SourceSha256.Length));
        Assert.Equal(info, store.Info());
        Assert.Contains("Total valid controls: 2", store.Report());
        var controls = store.Controls();
        Assert.Equal(["PBC 1", "PBC 2", "PBC 3", "PBC 3"], controls.Select(c => c.Name).Order());
        Assert.Equal((101d, 2), (controls.Single(c => c.Name == "PBC 1").Elevation, controls.Single(c => c.Name == "PBC 1").Copies));
        Assert.Null(controls.Single(c => c.Name == "PBC 2").Elevation);
        var (kind, label) = Assert.Single(store.Rejected());
        Assert.Equal(("Unclassified", "BM1"), (kind, label.Text));
        // Both PBC 3 rows fall into the duplicate review for the same reason.
        Assert.Equal(["Repeated identifier", "Repeated identifier"], ControlDuplicateReview.Find(controls).Select(g => g.Reason));

        var chosen = controls.First(c => c.Name == "PBC 3");
        // Accepting one PBC 3 marks it valid and marks its twin "Rejected", which raises
        // PointCount from 2 to 3.
        store.Review(chosen.Id, accept: true);

        var reviewed = store.Controls().Where(c => c.Name == "PBC 3").ToList();
        Assert.Equal([true, false], reviewed.OrderBy(c => c.Id != chosen.Id).Select(c => c.IsValid));
        Assert.Equal("Rejected", reviewed.Single(c => c.Id != chosen.Id).Issue);
        Assert.Equal(3, store.Info()!.PointCount);
        var export = Path.Combine(folder.Path, "out.csv");
        store.ExportCsv(export);
        var lines = File.ReadAllLines(export);
        Assert.Equal("Name,Easting,Northing,Elevation,Order,Family,CRS,Valid,Issue,SourceFile,SourceLayer", lines[0]);
        // Coordinates are written with three decimals, and a missing elevation is left blank.
        Assert.Contains($"PBC 2,500100.000,700060.000,,Tertiary,PBC,{Crs},yes,,controls.csv,CSV", lines);
        Assert.Contains($"PBC 3,500900.000,700900.000,,Tertiary,PBC,{Crs},no,Rejected,controls.csv,CSV", lines);
        // One header line plus the four stored controls.
        Assert.Equal(5, lines.Length);
    }

    [Fact]
    public void A_reimport_raises_the_version_and_a_read_only_store_refuses_every_write()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, ControlDatabaseStore.FileName);
        var (points, labels) = ControlDatabaseImport.FromCsv(["Control,East,North", "PBC 1,500050,700030"], out _);
        var result = ControlDatabaseImport.Build(points, labels);
        var store = new ControlDatabaseStore(path);
        // gone.csv does not exist, so the source hash is empty. The second Replace on the same
        // file raises the version to 2.
        store.Replace(result, "Controls", Path.Combine(folder.Path, "gone.csv"), Crs);
        var second = store.Replace(result, "Controls", Path.Combine(folder.Path, "gone.csv"), Crs);
        // A second store on the same path opened read-only still reads, but Review, Replace and
        // Delete each throw InvalidOperationException.
        var official = new ControlDatabaseStore(path, readOnly: true);

        Assert.Equal((2, string.Empty), (second.Version, second.SourceSha256));
        Assert.Single(official.Controls());
        Assert.Throws<InvalidOperationException>(() => official.Review(1, accept: false));
        Assert.Throws<InvalidOperationException>(() => official.Replace(result, "Controls", path, Crs));
        Assert.Throws<InvalidOperationException>(official.Delete);
        store.Delete();
        Assert.False(store.Exists);
    }
}
