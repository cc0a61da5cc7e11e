/*
 * Checks moving a project between coordinate systems and the survey-data validator.
 * ProjectCrsTransformer applies a CrsRegistry plan to points and control, keeping ids, kinds and
 * elevations, and writes the new system and a note on each control point. Preview pairs current
 * and new eastings, and CrsTransformationRecord stores source, target and parameters.
 * ControlCrsCheck finds control held in another system and groups it with a plan back to the
 * project's system. SurveyDataValidator reports crossing boundaries, repeated ids, missing ids,
 * degree-like values and too few points.
 */
using DalveDex.CRS;
using DalveDex.Data.Crs;
using DalveDex.Data.Import;
using DalveDex.Data.Validation;
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Tests.Data;

public class CrsAndValidationTests
{
    [Fact]
    public void A_project_moves_to_another_crs_with_its_audit_record()
    {
        var project = ProjectStoreTests.SampleProject();
        var plan = CrsRegistry.Default.Plan(project.Metadata.CoordinateSystem, "WGS 84 / UTM zone 32N");

        var points = ProjectCrsTransformer.TransformPoints(plan, project.Points);
        var control = ProjectCrsTransformer.TransformControl(plan, project.Control.Points);
        // The final argument limits the preview to two rows.
        var preview = ProjectCrsTransformer.Preview(plan, project.Points.Select(p => (p.Id, p.Position)), 2);
        // A fixed timestamp keeps the record deterministic.
        var record = CrsTransformationRecord.From(plan, "Project (3 points, 2 control)", DateTimeOffset.UnixEpoch);

        // Expected grid values are checked to within 5 mm.
        Assert.Equal(424422.0765, points[0].Position.Easting, 0.005);
        Assert.Equal(1002188.4761, points[0].Position.Northing, 0.005);
        Assert.Equal((12.5, "A", SurveyPointKind.Detail), (points[0].Position.Elevation, points[0].Id, points[1].Kind));
        Assert.All(control, c => Assert.Equal("WGS 84 / UTM zone 32N", c.CoordinateSystem));
        // The note on transformed control begins with the source system's name.
        Assert.StartsWith("Transformed from Minna / Nigeria Mid Belt (", control[0].Notes);
        Assert.Equal(10, control[0].Position.Elevation);
        Assert.Equal(2, preview.Count);
        Assert.Equal((650000d, points[0].Position.Easting), (preview[0].CurrentEasting, preview[0].NewEasting));
        Assert.Equal(("Minna / Nigeria Mid Belt", "WGS 84 / UTM zone 32N", plan.Summary), (record.SourceCrs, record.TargetCrs, record.Transformation));
        Assert.Contains("EPSG:1168 (tx -92, ty -93, tz 122 m", record.ParameterSet);
    }

    [Fact]
    public void Control_in_another_crs_is_found_and_grouped_with_its_plan()
    {
        ControlPoint[] stations =
        [
            ControlPoint.Create("CP1", new Coordinate(424422.0765, 1002188.4761), "EPSG:32632"),
            ControlPoint.Create("CP2", new Coordinate(424500, 1002200), "wgs84/utm_zone32n"),
            ControlPoint.Create("CP3", new Coordinate(650000, 560000), "EPSG:26392"),
            ControlPoint.Create("CP4", new Coordinate(650000, 560000)),
        ];

        // CP1 is given as an EPSG code and CP2 as a lowercase alias, and both resolve to the same
        // other system; together they form one group. CP3's code counts as the project's own
        // system, and CP4 has no system, so neither is listed.
        var report = ControlCrsCheck.Check(stations, "Minna / Nigeria Mid Belt");

        Assert.Equal(["CP1", "CP2"], report.Mismatched.Select(s => s.Id));
        var group = Assert.Single(report.Groups);
        Assert.True(report.CanTransformAll);
        // Transforming CP1 back lands on the sample project's easting of 650000, within 1 cm.
        Assert.Equal(650000, ProjectCrsTransformer.TransformControl(group.Plan, group.Stations)[0].Position.Easting, 0.01);
        Assert.StartsWith("2 control points use a different coordinate system", report.Describe());
    }

    [Fact]
    public void Validation_finds_a_boundary_that_crosses_itself_but_not_a_closed_one()
    {
        // The bow-tie's vertex order makes two edges cross. The square closes by repeating its
        // first vertex, which is not a crossing.
        Coordinate[] bowTie = [new(500000, 700000), new(500100, 700100), new(500100, 700000), new(500000, 700100)];
        Coordinate[] square = [new(500000, 700000), new(500100, 700000), new(500100, 700100), new(500000, 700100), new(500000, 700000)];

        var crossed = SurveyDataValidator.Validate([.. bowTie.Select((c, i) => new SurveyPoint($"P{i}", c))]);
        var closed = SurveyDataValidator.Validate([.. square.Select((c, i) => new SurveyPoint($"P{i}", c))]);

        Assert.Contains("crosses itself", Assert.Single(crossed.Issues).Message);
        Assert.Equal(IssueSeverity.Warning, crossed.Issues[0].Severity);
        Assert.True(SurveyDataValidator.SelfIntersects(bowTie));
        Assert.False(SurveyDataValidator.SelfIntersects(square));
        // The closing repeat is still reported, as a point sharing P0's coordinates.
        Assert.Equal("Point P4 has the same coordinates as P0.", Assert.Single(closed.Issues).Message);
    }

    [Fact]
    public void Validation_reports_repeated_ids_degrees_and_too_few_points()
    {
        // A1 and a1 are treated as the same id. The third id is blank, and its point lies 0.5 mm
        // from a1, which counts as the same coordinates. A1's small values look like degrees.
        SurveyPoint[] points = [new("A1", new Coordinate(3.4, 6.5)), new("a1", new Coordinate(500000, 700000)), new(" ", new Coordinate(500000, 700000.0005))];

        // The second argument gives each point's source line, used as the "Line n:" prefix.
        var report = SurveyDataValidator.Validate(points, [10, 11, 12]);

        Assert.Equal(
            ["Line 11: Point a1 appears more than once. It was already used for the point on line 10.",
             "Line 12: A point has no identifier. GEO3NEX will number it automatically.",
             "Line 10: Point A1 reads 3.4000, 6.5000, which looks like degrees rather than metres on a grid. Check the coordinate system before importing.",
             "Line 12: Point   has the same coordinates as a1.",
             "Only two distinct points — a boundary needs at least three."],
            report.Issues.Select(i => i.ToString()));
        Assert.Equal((1, 3), (report.ErrorCount, report.WarningCount));
        // An empty list produces a single issue saying nothing was read.
        Assert.Equal("No points could be read from this file.", Assert.Single(SurveyDataValidator.Validate([]).Issues).Message);
    }
}
