/*
 * Re-projects survey points and control stations through a transformation plan, and builds an
 * original-versus-transformed preview. Every path goes through Transform, which keeps the input
 * elevation. Inputs are copied with `with`. Control copies also take the target CRS name and a
 * provenance note added by AppendNote.
 */
using DalveDex.CRS;
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;
namespace DalveDex.Data.Crs;

/// <summary>Re-projects persisted project data through a <see cref="TransformationPlan"/>.</summary>
public static class ProjectCrsTransformer
{
    /// <summary>Transform a coordinate, keeping its elevation (datum transformations are horizontal).</summary>
    public static Coordinate Transform(TransformationPlan plan, Coordinate c)
    {
        ArgumentNullException.ThrowIfNull(plan);
        CRS.CrsCoordinate t = plan.Transform(new CRS.CrsCoordinate(c.Easting, c.Northing, c.Elevation));
        // Any height the plan computes is dropped, and the result reuses c.Elevation.
        return new Coordinate(t.X, t.Y, c.Elevation);
    }

    /// <summary>Transform every surveyed point.</summary>
    public static IReadOnlyList<SurveyPoint> TransformPoints(TransformationPlan plan, IEnumerable<SurveyPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        var result = new List<SurveyPoint>();
        // AddRange runs the lazy Select once, so the returned list is a fixed snapshot.
        result.AddRange(points.Select(p => p with { Position = Transform(plan, p.Position) }));
        return result.AsReadOnly();
    }

    /// <summary>Transform every control station, noting the provenance.</summary>
    public static IReadOnlyList<ControlPoint> TransformControl(TransformationPlan plan, IEnumerable<ControlPoint> stations)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(stations);
        var result = new List<ControlPoint>();
        result.AddRange(stations.Select(s => s with
        {
            Position = Transform(plan, s.Position),
            CoordinateSystem = plan.TargetName,
            Notes = AppendNote(s.Notes, $"Transformed from {plan.SourceName} ({plan.Summary})"),
        }));
        return result.AsReadOnly();
    }

    /// <summary>Preview (original → transformed) for an ordered set of named coordinates.</summary>
    public static IReadOnlyList<CrsPreviewRow> Preview(TransformationPlan plan,
        IEnumerable<(string Id, Coordinate Position)> points, int maximum = 20)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(points);
        var result = new List<CrsPreviewRow>();
        // Take keeps input order: with 50 points and the default maximum of 20, only the first 20
        // become rows. A maximum of zero or less gives an empty list.
        result.AddRange(points.Take(maximum).Select(p => { Coordinate t = Transform(plan, p.Position); return new CrsPreviewRow(p.Id, p.Position.Easting, p.Position.Northing, t.Easting, t.Northing); }));
        return result.AsReadOnly();
    }

    /// <summary>
    /// Null or blank notes are replaced outright. Otherwise trailing whitespace is trimmed before
    /// the newline and the new note.
    /// </summary>
    private static string AppendNote(string? notes, string note) =>
        string.IsNullOrWhiteSpace(notes) ? note : notes.TrimEnd() + Environment.NewLine + note;
}
