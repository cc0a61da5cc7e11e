using DalveDex.Geometry;

namespace DalveDex.Recognition;

/// <summary>
/// Finds the elements of a vector plan that could be a parcel's boundary: closed
/// paths with enough vertices, not the sheet's border frame, not vanishingly small,
/// ranked by how much of the sheet they enclose.
/// </summary>
public static class VectorParcelFinder
{
    /// <summary>A path covering more than this share of the sheet is the frame, not the parcel.</summary>
    public const double FrameShare = 0.8;

    /// <summary>All plausible boundary candidates, biggest first.</summary>
    public static IReadOnlyList<RecognisedPath> Candidates(ImportPage page)
    {
        ArgumentNullException.ThrowIfNull(page);

        var sheetArea = page.Width * page.Height;
        var candidates = new List<(RecognisedPath Path, double Area)>();

        foreach (var path in page.Paths)
        {
            var vertices = path.Vertices.ToList();
            if (vertices.Count >= 2 && vertices[0] == vertices[^1])
            {
                vertices.RemoveAt(vertices.Count - 1); // a repeated closing vertex is the closure, not an extra corner
            }

            // Paths with over 200 vertices, counted after the repeated closure is dropped, are
            // skipped.
            if (vertices.Count < 3 || vertices.Count > 200)
            {
                continue;
            }

            // A path counts as closed if it is flagged closed or its stored first and last
            // vertices match.
            if (!path.Closed && path.Vertices[0] != path.Vertices[^1])
            {
                continue; // only a shape that returns to where it began is a parcel
            }

            var minX = vertices.Min(p => p.X);
            var maxX = vertices.Max(p => p.X);
            var minY = vertices.Min(p => p.Y);
            var maxY = vertices.Max(p => p.Y);
            // The frame test uses the bounding box, so a frame drawn with a sloped edge still
            // falls out.
            var boundingArea = (maxX - minX) * (maxY - minY);
            var area = ShoelaceArea(vertices);

            // Areas under 0.2% of the sheet are too small to be a parcel; on a 600 × 800 sheet
            // that is 960 square units.
            if (boundingArea > sheetArea * FrameShare || area < sheetArea * 0.002)
            {
                continue;
            }

            // The copy keeps the vertices without the repeated closing vertex and is marked
            // closed.
            candidates.Add((new RecognisedPath(vertices, true, path.StrokeWidth), area));
        }

        var result = new List<RecognisedPath>();
        result.AddRange(candidates.OrderByDescending(n => n.Area).Select(n => n.Path));
        return result;
    }

    private static double ShoelaceArea(List<PagePointD> vertices)
    {
        double sum = 0;
        for (var i = 0; i < vertices.Count; i++)
        {
            var a = vertices[i];
            var b = vertices[(i + 1) % vertices.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }

        // The absolute value makes the area the same whether the path winds clockwise or
        // anticlockwise.
        return Math.Abs(sum) / 2.0;
    }
}
