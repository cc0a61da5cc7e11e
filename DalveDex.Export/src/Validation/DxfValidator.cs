/*
 * Reads a DXF that has already been written back in with netDxf and compares it with the plan
 * document and the export options, collecting ExportIssue entries. Validate loads the file, then
 * runs the layer check and, depending on the options, the model-space boundary and label checks
 * and the paper-space layout count. It ends with a scan for non-finite coordinates. Boundary
 * vertices are compared with survey points shifted by the local origin. The issues come back
 * sorted by severity.
 */
using System.Globalization;
using DalveDex.Geometry;
using DalveDex.Layout;
using DalveDex.Survey;
using netDxf;
using netDxf.Entities;

namespace DalveDex.Export.Validation;

/// <summary>
/// Reads an exported DXF back and checks that it holds what the plan holds.
/// </summary>
/// <remarks>
/// The check is of the written file, not of the program's own arithmetic. It looks for
/// the layers, the boundary in model space, doubled labels, a layout per sheet, and
/// coordinates that are not finite numbers.
/// </remarks>
public static class DxfValidator
{
    /// <summary>How far a coordinate in the file may sit from the value the survey holds.</summary>
    public const double CoordinateTolerance = 0.0001;

    /// <summary>Reads <paramref name="path"/> and returns what is wrong with it.</summary>
    public static IReadOnlyList<ExportIssue> Validate(string path, PlanDocument document, DxfExportOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);

        var issues = new List<ExportIssue>();

        DxfDocument drawing;
        try
        {
            // Only IOException and InvalidOperationException become an issue here; any other
            // exception from Load reaches the caller.
            drawing = DxfDocument.Load(path);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            issues.Add(new ExportIssue(ExportSeverity.Error, $"The DXF that was written could not be read back: {ex.Message}"));
            return issues;
        }

        // A null drawing is reported like an unreadable file, and the early return skips every
        // later check, since each of them needs a drawing.
        if (drawing is null)
        {
            issues.Add(new ExportIssue(
                ExportSeverity.Error,
                "The DXF that was written could not be read back; it is not a drawing this version of the format understands."));
            return issues;
        }

        CheckLayers(drawing, issues);

        if (options.IncludeModelSpace)
        {
            CheckModelSpaceGeometry(drawing, document, options, issues);
        }

        if (options.IncludePaperSpace)
        {
            CheckPaperSpace(drawing, document, issues);
        }

        CheckForInvalidCoordinates(drawing, issues);

        // OrderByDescending is a stable sort, so issues of equal severity keep the order in which
        // the checks added them.
        return [.. issues.OrderByDescending(i => i.Severity)];
    }

    private static void CheckLayers(DxfDocument drawing, List<ExportIssue> issues)
    {
        // Names are compared ignoring case, so a layer written as "boundary" counts as present for
        // "BOUNDARY".
        var present = new HashSet<string>(
            drawing.Layers.Select(l => l.Name),
            StringComparer.OrdinalIgnoreCase);

        // Every absent layer is gathered into one issue rather than one issue per layer.
        var missing = PlanLayers.All.Where(name => !present.Contains(name)).ToList();
        if (missing.Count > 0)
        {
            issues.Add(new ExportIssue(
                ExportSeverity.Error,
                $"The DXF is missing the layers {string.Join(", ", missing)}."));
        }
    }

    private static void CheckModelSpaceGeometry(
        DxfDocument drawing, PlanDocument document, DxfExportOptions options, List<ExportIssue> issues)
    {
        // This selects model space as the layout whose entities the Entities collections return,
        // and the setting stays on the drawing for the later coordinate scan.
        drawing.Entities.ActiveLayout = netDxf.Objects.Layout.ModelSpaceName;

        // Vertex i is compared with survey point i, so a boundary written from a different
        // starting corner or in the reverse direction counts as deviating.
        var expected = new List<Coordinate>(document.Survey.Points.Select(p => p.Position));
        // With no local origin the file is expected to hold absolute survey coordinates.
        var origin = options.LocalOrigin ?? new Coordinate(0, 0);

        var boundaryLines = drawing.Entities.Polylines2D
            .Where(p => string.Equals(p.Layer.Name, "BOUNDARY", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (boundaryLines.Count == 0)
        {
            issues.Add(new ExportIssue(ExportSeverity.Error, "The DXF has no boundary in model space."));
            // Returning here also skips CheckForDuplicates, so labels are not checked when no
            // boundary was found.
            return;
        }
        else
        {
            // This gives the largest single-axis difference over all vertices, or infinity when
            // the vertex count differs. For example, a point at E 1000.5, N 2000.25 with origin
            // (1000, 2000) expects (0.5, 0.25), and a vertex at (0.50005, 0.25) deviates by
            // 0.00005, which is within tolerance.
            double DeviationOf(Polyline2D line)
            {
                if (line.Vertexes.Count != expected.Count)
                {
                    return double.PositiveInfinity;
                }

                var worst = 0d;
                for (var i = 0; i < expected.Count; i++)
                {
                    var vertex = line.Vertexes[i].Position;
                    worst = Math.Max(worst, Math.Max(
                        Math.Abs(vertex.X - (expected[i].Easting - origin.Easting)),
                        Math.Abs(vertex.Y - (expected[i].Northing - origin.Northing))));
                }

                return worst;
            }

            // The deviation is measured against the boundary nearest the survey.
            var maxDeviation = boundaryLines.Min(DeviationOf);

            // Infinity survives Min only when every boundary polyline has the wrong vertex count.
            if (double.IsPositiveInfinity(maxDeviation))
            {
                issues.Add(new ExportIssue(
                    ExportSeverity.Error,
                    string.Create(CultureInfo.CurrentCulture,
                        $"The survey has {expected.Count} corners but no DXF boundary has that many.")));
            }
            else if (maxDeviation > CoordinateTolerance)
            {
                issues.Add(new ExportIssue(
                    ExportSeverity.Error,
                    string.Create(CultureInfo.CurrentCulture,
                        $"A boundary coordinate in the DXF differs from the survey by {maxDeviation:G4} ground units.")));
            }

            // Two boundary polylines that both match the survey within tolerance are reported as a
            // doubled boundary.
            var copies = boundaryLines.Count(line => DeviationOf(line) <= CoordinateTolerance);
            if (copies > 1)
            {
                issues.Add(new ExportIssue(
                    ExportSeverity.Error,
                    "The boundary is written more than once in model space."));
            }
        }

        CheckForDuplicates(drawing, document, issues);
    }

    private static void CheckForDuplicates(DxfDocument drawing, PlanDocument document, List<ExportIssue> issues)
    {
        var texts = drawing.Entities.Texts.ToList();

        // Distinct makes sure that a point id shared by several survey points is reported only
        // once.
        foreach (var id in document.Survey.Points.Select(p => p.Id).Distinct(StringComparer.Ordinal))
        {
            // Only texts on the LABELS layer whose value matches the id exactly (case-sensitive)
            // are counted.
            var written = texts.Count(t => t.Value == id
                && string.Equals(t.Layer.Name, "LABELS", StringComparison.OrdinalIgnoreCase));
            if (written > 1)
            {
                issues.Add(new ExportIssue(
                    ExportSeverity.Error,
                    string.Create(CultureInfo.CurrentCulture,
                        $"Point label {id} is written {written} times in model space.")));
            }
        }

        // All texts, whatever their layer, are grouped by value and by position rounded to three
        // decimals. Texts "P1" at (10.0004, 5) and (10.0001, 5) both round to (10.000, 5) and form
        // a group. Only the first such group is reported.
        var doubled = texts
            .GroupBy(t => (t.Value, Math.Round(t.Position.X, 3), Math.Round(t.Position.Y, 3)))
            .Where(g => g.Count() > 1)
            .Select(g => g.Key.Value)
            .FirstOrDefault();

        if (doubled is not null)
        {
            issues.Add(new ExportIssue(
                ExportSeverity.Error,
                $"The text \"{doubled}\" is written more than once at the same place in model space."));
        }
    }

    private static void CheckPaperSpace(DxfDocument drawing, PlanDocument document, List<ExportIssue> issues)
    {
        var layouts = drawing.Layouts
            .Where(l => l.IsPaperSpace)
            .Select(l => l.Name)
            .ToList();

        var expected = document.SheetCount;
        // The prefix test is case-sensitive. Only a shortfall against the sheet count is reported;
        // extra layouts raise no issue.
        var planLayouts = layouts.Count(name => name.StartsWith("PLAN", StringComparison.Ordinal));

        if (planLayouts < expected)
        {
            issues.Add(new ExportIssue(
                ExportSeverity.Error,
                string.Create(CultureInfo.CurrentCulture, $"The plan has {expected} sheets but the DXF has {planLayouts} plan layouts.")));
        }
    }

    private static void CheckForInvalidCoordinates(DxfDocument drawing, List<ExportIssue> issues)
    {
        // The test stops at the first non-finite value it finds, so at most one issue is added
        // however many entities are affected. Polyline vertices are checked on X and Y only.
        var invalid =
            drawing.Entities.Lines.Any(l => !IsFinite(l.StartPoint) || !IsFinite(l.EndPoint))
            || drawing.Entities.Points.Any(p => !IsFinite(p.Position))
            || drawing.Entities.Circles.Any(c => !IsFinite(c.Center))
            || drawing.Entities.Texts.Any(t => !IsFinite(t.Position))
            || drawing.Entities.Polylines2D.Any(p => p.Vertexes.Any(v =>
                !double.IsFinite(v.Position.X) || !double.IsFinite(v.Position.Y)));

        if (invalid)
        {
            issues.Add(new ExportIssue(ExportSeverity.Error, "The DXF contains a coordinate that is not a finite number."));
        }
    }

    private static bool IsFinite(Vector3 vector) =>
        double.IsFinite(vector.X) && double.IsFinite(vector.Y) && double.IsFinite(vector.Z);
}
