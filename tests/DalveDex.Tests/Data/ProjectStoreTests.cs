/*
 * Round-trips a SurveyProject through a .geoproj file, which the Sql helper opens as an SQLite
 * database. ProjectStore.Create and Save write the file, Load and LoadReadOnly read it, and
 * ProjectSnapshot.Capture copies a project in memory. The tests check that everything reloads,
 * that snapshots and read-only loads stay detached from later edits, and that non-project, damaged
 * or newer files raise ProjectFormatException. They also check that Create will not overwrite and
 * how default file names are cleaned. SampleProject fills most metadata sections and adds one
 * entity of six kinds, and CrsAndValidationTests reuses it.
 */
using System.Text.Json;
using DalveDex.CAD;
using DalveDex.CAD.Estate;
using DalveDex.Core.Styling;
using DalveDex.CRS;
using DalveDex.Data.Crs;
using DalveDex.Data.Project;
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;
using DalveDex.Tests.Infrastructure;
using Microsoft.Data.Sqlite;

namespace DalveDex.Tests.Data;

public class ProjectStoreTests
{
    [Fact]
    public void A_saved_project_loads_back_whole()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "Lot 7.geoproj");
        var project = SampleProject();

        ProjectStore.Create(project, path);
        var loaded = ProjectStore.Load(path);

        // Metadata is compared as serialised JSON, so any nested field lost in storage shows up as
        // a difference.
        Assert.Equal(Json(project.Metadata), Json(loaded.Metadata));
        Assert.Equal("Lot 8", loaded.Metadata.Parcels!.Others.Single().Name);
        Assert.Equal("MINNA-UTM", loaded.Metadata.EstateLayout!.Crs);
        Assert.Equal(project.View, loaded.View);
        Assert.Equal(project.Points, loaded.Points);
        Assert.Equal(project.Control.Points, loaded.Control.Points);
        Assert.Equal(project.Control.Links, loaded.Control.Links);
        Assert.Equal(project.Control.Ties, loaded.Control.Ties);
        // Layers and entities are compared through Describe strings, which list each stored
        // property.
        Assert.Equal(project.Drawing.Layers.Select(Describe), loaded.Drawing.Layers.Select(Describe));
        Assert.Equal(project.Drawing.Entities.Select(Describe), loaded.Drawing.Entities.Select(Describe));
        // Six distinct entity types match the six kinds added by SampleProject.
        Assert.Equal(6, loaded.Drawing.Entities.Select(e => e.GetType()).Distinct().Count());
    }

    [Fact]
    public void A_snapshot_and_a_read_only_load_are_detached_copies()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "p.geoproj");
        var project = SampleProject();
        ProjectStore.Save(project, path);

        // Both copies are taken after Save. The project is then edited, and each copy must still
        // show the original state.
        var snapshot = ProjectSnapshot.Capture(project);
        var readOnly = ProjectStore.LoadReadOnly(path);
        var before = project.Drawing.Entities.Select(Describe).ToList();
        project.Points.Clear();
        ((CadPoint)project.Drawing.Entities[0]).MoveTo(new Coordinate(1, 1));
        project.Drawing.Layer("NOTES").IsVisible = true;
        project.Control.Remove("CP1");

        foreach (var copy in new[] { snapshot, readOnly })
        {
            Assert.Equal(3, copy.Points.Count);
            Assert.Equal(before, copy.Drawing.Entities.Select(Describe));
            Assert.False(copy.Drawing.Layer("NOTES").IsVisible);
            // Still two control points, even though CP1 was removed from the live project.
            Assert.Equal(2, copy.Control.Points.Count);
        }
    }

    [Fact]
    public void A_file_that_is_not_a_project_is_refused()
    {
        using var folder = new TempFolder();
        // Four kinds of bad input: plain text, an SQLite file with an unrelated table, an SQLite
        // file with a meta table that is not a project's, and a real project cut short.
        var text = folder.File("notes.geoproj", "This is not a project at all, just some words.");
        var empty = Path.Combine(folder.Path, "empty.geoproj");
        var other = Path.Combine(folder.Path, "other.geoproj");
        Sql(empty, "CREATE TABLE points(x REAL)");
        Sql(other, "CREATE TABLE meta(key TEXT PRIMARY KEY, value TEXT NOT NULL); INSERT INTO meta VALUES ('name', 'Controls')");
        var damaged = Path.Combine(folder.Path, "damaged.geoproj");
        ProjectStore.Save(SampleProject(), damaged);
        // Keeps only the first 8192 bytes, so the saved sample must be at least that large for the
        // range to succeed.
        File.WriteAllBytes(damaged, File.ReadAllBytes(damaged)[..8192]);

        Assert.All(new[] { text, empty, other, damaged }, p => Assert.Throws<ProjectFormatException>(() => ProjectStore.Load(p)));
        Assert.Throws<ProjectFormatException>(() => ProjectStore.LoadReadOnly(text));
    }

    [Fact]
    public void A_project_from_a_newer_version_is_refused_and_create_never_overwrites()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "p.geoproj");
        ProjectStore.Save(SampleProject(), path);
        // Save replaces an existing file, so the empty project leaves no points.
        ProjectStore.Save(new SurveyProject(), path);
        Assert.Empty(ProjectStore.Load(path).Points);

        // Create throws IOException on an existing path and leaves the file as it was.
        Assert.Throws<IOException>(() => ProjectStore.Create(SampleProject(), path));
        Assert.Empty(ProjectStore.Load(path).Points);

        // A stored version of 99 is treated as newer than the store can read.
        Sql(path, "UPDATE meta SET value = '99' WHERE key = 'version'");
        Assert.Throws<ProjectFormatException>(() => ProjectStore.Load(path));
        // The failed load leaves no other file in the folder.
        Assert.Single(Directory.GetFiles(folder.Path));
    }

    [Fact]
    public void Default_file_names_drop_unsafe_characters_and_fall_back_when_blank()
    {
        // "/" and ":" become "-", and a null name falls back to the given default plus the
        // extension.
        Assert.Equal("LA-123-2024.pdf", ProjectStore.GetDefaultExportFileName("LA/123:2024", ".pdf", "survey-plan"));
        Assert.Equal("survey-plan.pdf", ProjectStore.GetDefaultExportFileName(null, ".pdf", "survey-plan"));
        // A name made only of spaces also falls back to the default.
        Assert.Equal("Survey.geoproj", ProjectStore.GetDefaultProjectFileName("  ", "Survey"));
    }

    internal static SurveyProject SampleProject()
    {
        // This plan is used only to build the CRS history entry.
        var plan = CrsRegistry.Default.Plan("Minna / Nigeria Mid Belt", "WGS 84 / UTM zone 32N");
        var points = new List<SurveyPoint>
        {
            new("A", new Coordinate(650000, 560000, 12.5)),
            new("B", new Coordinate(650040, 560000), SurveyPointKind.Detail, "fence"),
            new("C", new Coordinate(650040, 560030)),
        };
        // Each optional metadata section is filled in, so the JSON comparison covers it.
        var project = new SurveyProject
        {
            Metadata = new ProjectMetadata
            {
                Name = "Lot 7",
                CoordinateSystem = "Minna / Nigeria Mid Belt",
                CrsHistory = { CrsTransformationRecord.From(plan, "Project", DateTimeOffset.UnixEpoch) },
                PlanSettings = new PlanSettings
                {
                    PlanNumber = "LA/123",
                    TextHeight = 2.5,
                    RoleStyles = new Dictionary<string, string> { ["Title"] = "Bold" },
                    Features = [new PlanFeatureRecord("Road", "Ring road", 9, [[1, 2], [3, 4]]) { EdgeFrom = "A", Colour = "#FF0000" }],
                },
                ControlSurvey = new ControlSurveySettings
                {
                    LegNotes = [new LegNoteRecord("CP1", "A", "Calculated", "1")],
                    GeneratedRoute = [[650000, 560000]],
                    AnnotationOffsets = new Dictionary<string, double[]> { ["CP1"] = [1, -2] },
                },
                CompositeSession = new CompositeSessionSettings
                {
                    Parcels = [new CompositeParcelRecord("Old", "PROJCS", [new CompositePointRecord("1", 1, 2, 3)])],
                },
                Parcels = new ProjectParcelCatalog(Guid.NewGuid(), "Lot 7", "BOUNDARY",
                [
                    new ProjectParcel(Guid.NewGuid(), "Lot 8", "Minna / Nigeria Mid Belt", "LOT 8", points, new PlanSettings { Owner = "B. Ade" },
                        new ControlSurveySettings { PegPrefix = "X" }, [ControlPoint.Create("CP9", new Coordinate(1, 2))], [], [new ControlTie("CP9", "A")]),
                ]),
                EstateLayout = new EstateLayout("MINNA-UTM", "POLYGON ((0 0, 1 0, 1 1, 0 0))", "", "", new EstateOptions { RoadWidth = 12, RoadCenterlines = [[[0, 0], [1, 1]]] },
                    [new EstatePlot(1, "POLYGON ((0 0, 1 0, 1 1, 0 0))", 0.5, 3.4, 1, false, true)], 0.5, 0, 0, 0, 30)
                {
                    AccessRoadsWkt = "LINESTRING (0 0, 1 1)",
                },
            },
            View = new ViewState(650020, 560015, 3.5),
        };
        // The same points list also feeds the Lot 8 parcel in the metadata.
        project.Points.AddRange(points);
        // with returns a copy carrying the changed Order, which is what gets added.
        project.Control.Add(ControlPoint.Create("CP1", new Coordinate(649990, 559990, 10), "Minna / Nigeria Mid Belt") with { Order = "Second" });
        // Unlike CP1, CP2 is created without a coordinate-system name.
        project.Control.Add(ControlPoint.Create("CP2", new Coordinate(650100, 559990)) with { ObservationDate = DateTimeOffset.UnixEpoch });
        project.Control.AddLink(new ControlLink("CP1", "CP2", "base"));
        project.Control.AddTie(new ControlTie("CP1", "A"));

        // Each layer property is set away from its usual value so the layer Describe comparison
        // can catch it being dropped.
        var notes = new CadLayer("NOTES") { IsVisible = false, Opacity = 0.4, LineStyle = LineStyle.DashDot, LineWidth = 2, Colour = new RgbaColor(10, 20, 30), TextSize = 14 };
        project.Drawing.AddLayer(notes);
        // Locking the grid layer checks that IsLocked survives the round trip.
        project.Drawing.Layer(StandardLayers.Grid).IsLocked = true;
        project.Drawing.AddRange(
        [
            new CadPoint(StandardLayers.Points, points[0].Position, "A"),
            new CadPolyline("NOTES", [points[0].Position, points[1].Position]),
            new CadPolygon(StandardLayers.Boundary, [.. points.Select(p => p.Position)]),
            new CadText(StandardLayers.Labels, points[2].Position, "Lot 7", LabelAlignment.Below, 0.3),
            new CadControlPoint(StandardLayers.Control, new Coordinate(649990, 559990), "CP1", "Circle", ControlLabelMode.IdAndCoordinates),
            new CadControlConnection(StandardLayers.ControlConnections, new Coordinate(649990, 559990), points[0].Position, "CP1", "A", true),
        ]);
        return project;
    }

    /// <summary>
    /// Uses default System.Text.Json options, the same for both sides of a comparison.
    /// </summary>
    private static string Json(object value) => JsonSerializer.Serialize(value);

    private static string Describe(CadLayer l) =>
        $"{l.Name} {l.IsVisible} {l.IsLocked} {l.IsSelectable} {l.Opacity} {l.LineStyle} {l.LineWidth} {l.Colour} {l.TextSize}";

    /// <summary>
    /// Starts with the type name and layer, then adds fields specific to the type; any other type
    /// prints "?".
    /// </summary>
    private static string Describe(CadEntity e) => e.TypeName + " " + e.LayerName + " " + e switch
    {
        CadPoint p => $"{p.Position} {p.PointId}",
        CadPolyline p => string.Join(";", p.Vertices),
        CadPolygon p => string.Join(";", p.Vertices),
        CadText t => $"{t.Anchor} {t.Text} {t.Alignment} {t.RotationRadians}",
        CadControlPoint c => $"{c.Position} {c.ControlId} {c.SymbolStyle} {c.LabelMode}",
        CadControlConnection c => $"{c.From} {c.To} {c.FromId} {c.ToId} {c.IsStationToStation}",
        _ => "?",
    };

    private static void Sql(string path, string sql)
    {
        // Pooling is off, so disposing the connection closes the file before the test touches it
        // again; opening a missing path creates the database.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
