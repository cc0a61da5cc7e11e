/*
 * Collects review messages for a candidate boundary ring. Fewer than three points returns one
 * message at once; otherwise validator errors come first, and if any position is invalid the
 * geometric checks are skipped. Coincident pairs, edges over 50 km, self-crossing and near-zero
 * area each add a message, and an empty list means nothing was flagged.
 */
using DalveDex.Data.Validation;
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Recognition;

/// <summary>Points worth reviewing before a document is drawn as a boundary.</summary>
public static class ImportGeometryValidation
{
    /// <summary>Returns plain-English problems with a candidate boundary.</summary>
    public static IReadOnlyList<string> Problems(IReadOnlyList<SurveyPoint> points)
    {
        var problems = new List<string>();
        if (points.Count < 3)
        {
            problems.Add("A parcel needs at least three valid points.");
            return problems;
        }
        problems.AddRange(SurveyDataValidator.Validate(points).Issues
            .Where(i => i.Severity == IssueSeverity.Error).Select(i => i.Message));
        // Geometric checks need valid positions, so invalid ones stop after the validator errors.
        if (points.Select(p => p.Position).Any(p => !p.IsValid)) return problems;
        for (int i = 0; i < points.Count; i++)
        {
            // Since j stays below i, each unordered pair is compared once and gives one message.
            for (int j = 0; j < i; j++)
            {
                if (points[i].Position.IsCoincidentWith(points[j].Position))
                    problems.Add($"Points {points[i].Id} and {points[j].Id} coincide; check the duplicate or degenerate edge.");
            }
            var a = points[i].Position;
            // The modulo wraps the last point back to the first, so the closing edge is checked
            // too; with four points, index 3 pairs with index 0.
            var b = points[(i + 1) % points.Count].Position;
            if (double.Hypot(a.Easting - b.Easting, a.Northing - b.Northing) > 50_000)
                problems.Add($"The edge from {points[i].Id} exceeds 50 km. Verify the digits and units before plotting.");
        }
        var ring = new List<Coordinate>();
        ring.AddRange(points.Select(p => p.Position));
        if (SurveyDataValidator.SelfIntersects(ring))
            problems.Add("The boundary crosses itself. Confirm or reorder the points against the document.");
        if (new SurveyBoundary(points).Area.SquareMetres <= 1e-8)
            problems.Add("The boundary has no usable area; check for collinear or repeated points.");
        return problems;
    }
}
