/*
 * Finds closed rings in CAD entities in three passes: explicit polygons, polylines whose end meets
 * their start within 0.05 m, and open polylines on the same layer (layer names compared without
 * regard to case) joined end to end. Each ring goes through TryCreateCandidate, which cleans it,
 * rejects tiny or degenerate rings, measures it, names it from text anchored inside it and numbers
 * its points. A candidate that matches an earlier one in area, perimeter and lower-left bounds is
 * dropped, and the rest are returned largest first. Fallback names take the running candidate
 * count, so their numbers follow the order of the passes.
 */
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.CAD;

/// <summary>
/// Detects closed parcel-shaped area candidates from CAD geometry (polygons, closed polylines)
/// and associates enclosed text (e.g., "FARM 2237/RE") to suggest parcel names.
/// </summary>
public static class ParcelCandidateDetector
{
    /// <summary>
    /// Distance at which endpoints count as joined or closed; it also bounds how far the lower-left
    /// corners of duplicates may differ.
    /// </summary>
    private const double Tolerance = 0.05; // metres
    /// <summary>
    /// Rings smaller than this are rejected; the same value is the allowed difference in area and
    /// perimeter when spotting duplicates.
    /// </summary>
    private const double MinAreaSquareMetres = 0.01;

    public static IReadOnlyList<ParcelCandidate> Detect(
        IEnumerable<CadEntity> entities,
        string pointPrefix = "P",
        bool clockwise = false)
    {
        ArgumentNullException.ThrowIfNull(entities);

        // Materialised once because the entities are scanned several times, once per entity type.
        var list = entities.ToList();
        var textEntities = list.OfType<CadText>().ToList();
        var candidates = new List<ParcelCandidate>();

        // 1. Explicit polygons
        foreach (var poly in list.OfType<CadPolygon>())
        {
            // candidates.Count + 1 numbers unnamed parcels "Parcel 1", "Parcel 2", … in the order
            // they are accepted. Numbering happens before deduplication, so gaps can remain.
            if (TryCreateCandidate(poly.Vertices, poly.LayerName, textEntities, candidates.Count + 1, pointPrefix, clockwise, out var candidate))
            {
                candidates.Add(candidate!);
            }
        }

        // 2. Closed polylines
        foreach (var pl in list.OfType<CadPolyline>())
        {
            if (pl.Vertices.Count >= 3 && pl.Vertices[0].IsCoincidentWith(pl.Vertices[^1], Tolerance))
            {
                // Drops the closing vertex so the ring does not repeat its start.
                var verts = pl.Vertices.Take(pl.Vertices.Count - 1).ToList();
                if (TryCreateCandidate(verts, pl.LayerName, textEntities, candidates.Count + 1, pointPrefix, clockwise, out var candidate))
                {
                    candidates.Add(candidate!);
                }
            }
        }

        // 3. Chains of open polylines forming rings
        var chains = list.OfType<CadPolyline>()
            .Where(p => !p.Vertices[0].IsCoincidentWith(p.Vertices[^1], Tolerance))
            .GroupBy(p => p.LayerName, StringComparer.OrdinalIgnoreCase);

        foreach (var group in chains)
        {
            // Only polylines within one layer group are chained, so rings never mix layers.
            foreach (var ring in FindClosedChains(group.Select(p => p.Vertices).ToList()))
            {
                if (TryCreateCandidate(ring, group.Key, textEntities, candidates.Count + 1, pointPrefix, clockwise, out var candidate))
                {
                    candidates.Add(candidate!);
                }
            }
        }

        // Deduplicate exact overlapping rings
        var deduped = new List<ParcelCandidate>();
        // The first occurrence wins, so a ring found as a polygon beats the same ring found later
        // as a polyline.
        foreach (var cand in candidates)
        {
            var isDup = deduped.Any(u =>
                Math.Abs(u.Area.SquareMetres - cand.Area.SquareMetres) < MinAreaSquareMetres &&
                Math.Abs(u.Perimeter.Metres - cand.Perimeter.Metres) < MinAreaSquareMetres &&
                Math.Abs(u.Bounds.MinEasting - cand.Bounds.MinEasting) < Tolerance &&
                Math.Abs(u.Bounds.MinNorthing - cand.Bounds.MinNorthing) < Tolerance);
            if (!isDup)
            {
                deduped.Add(cand);
            }
        }

        return [.. deduped.OrderByDescending(c => c.Area.SquareMetres)];
    }

    /// <summary>
    /// The ring must not repeat its first vertex at the end; a repeated one is removed anyway.
    /// </summary>
    private static bool TryCreateCandidate(
        IReadOnlyList<Coordinate> ring,
        string layerName,
        IReadOnlyList<CadText> textEntities,
        int sequenceNumber,
        string pointPrefix,
        bool clockwise,
        out ParcelCandidate? candidate)
    {
        candidate = null;
        if (ring.Count < 3)
        {
            return false;
        }

        // Drops consecutive vertices within 0.0001 of each other. For example, [A, A', B, C, A],
        // with A' almost equal to A, becomes [A, B, C, A], and the trailing A is then removed,
        // leaving [A, B, C].
        var normalized = new List<Coordinate> { ring[0] };
        for (var i = 1; i < ring.Count; i++)
        {
            if (!ring[i].IsCoincidentWith(normalized[^1], 0.0001))
            {
                normalized.Add(ring[i]);
            }
        }
        if (normalized.Count >= 2 && normalized[^1].IsCoincidentWith(normalized[0], 0.0001))
        {
            normalized.RemoveAt(normalized.Count - 1);
        }

        if (normalized.Count < 3)
        {
            return false;
        }

        Area area;
        // Any exception from the area calculation rejects this ring instead of stopping detection
        // of the others.
        try
        {
            area = SurveyMath.PolygonArea(normalized);
        }
        catch
        {
            return false;
        }

        if (area.SquareMetres < MinAreaSquareMetres)
        {
            return false;
        }

        var perimetre = 0.0;
        // The modulo wraps the last vertex back to the first, so the closing edge is counted.
        for (var i = 0; i < normalized.Count; i++)
        {
            var next = normalized[(i + 1) % normalized.Count];
            perimetre += SurveyMath.HorizontalDistance(normalized[i], next).Metres;
        }

        var bounds = BoundingBox.FromCoordinates(normalized);
        var label = FindEnclosedText(normalized, bounds, textEntities);
        var finalName = !string.IsNullOrWhiteSpace(label) ? label : $"Parcel {sequenceNumber}";

        // Area, perimeter and bounds are taken before any reversal, so orientation does not affect
        // them.
        if (clockwise && TraverseLoop.SignedArea(normalized) > 0)
        {
            // To reverse while keeping anchor at index 0, we reverse the rest.
            normalized.Reverse(1, normalized.Count - 1);
        }

        var points = new List<SurveyPoint>();
        for (var i = 0; i < normalized.Count; i++)
        {
            // Point IDs start at 1 and follow the final vertex order, so the first vertex is
            // always prefix + "1".
            points.Add(new SurveyPoint($"{pointPrefix}{i + 1}", normalized[i], SurveyPointKind.Boundary, finalName));
        }

        candidate = new ParcelCandidate(finalName, layerName, normalized, area, Distance.FromMetres(perimetre), bounds, points, label);
        return true;
    }

    /// <summary>
    /// Returns the first text in input order whose anchor lies inside the ring, skipping blank text
    /// and text starting with "AREA" in any case. Line breaks become spaces. Returns null when no
    /// text qualifies.
    /// </summary>
    private static string? FindEnclosedText(IReadOnlyList<Coordinate> ring, BoundingBox bounds, IReadOnlyList<CadText> textEntities)
    {
        foreach (var t in textEntities)
        {
            // The bounding-box test is a cheap filter before the full polygon test.
            if (!bounds.Contains(t.Anchor))
            {
                continue;
            }

            if (!IsPointInPolygon(t.Anchor, ring))
            {
                continue;
            }

            var text = t.Text.Trim();
            if (text.StartsWith("AREA", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            return text.Replace("\r", " ")
                       .Replace("\n", " ")
                       .Trim();
        }
        return null;
    }

    /// <summary>
    /// Ray casting: counts the edges crossed by a ray running east from the point, and an odd count
    /// means inside. The division cannot be by zero, because the first condition requires the
    /// edge's two northings to lie on opposite sides of the point.
    /// </summary>
    private static bool IsPointInPolygon(Coordinate point, IReadOnlyList<Coordinate> polygon)
    {
        var inside = false;
        var j = polygon.Count - 1;
        for (var i = 0; i < polygon.Count; i++)
        {
            if ((polygon[i].Northing > point.Northing) != (polygon[j].Northing > point.Northing) &&
                point.Easting < (polygon[j].Easting - polygon[i].Easting) * (point.Northing - polygon[i].Northing) / (polygon[j].Northing - polygon[i].Northing) + polygon[i].Easting)
            {
                inside = !inside;
            }
            j = i;
        }
        return inside;
    }

    /// <summary>
    /// Grows the first remaining segment by attaching any segment whose end touches either end of
    /// the chain, reversing that segment when needed and dropping the shared vertex. When the
    /// chain's ends meet and it has at least 3 vertices, the chain is recorded without its
    /// duplicate end. Chains that never close are discarded.
    /// </summary>
    private static List<List<Coordinate>> FindClosedChains(List<IReadOnlyList<Coordinate>> segments)
    {
        var closed = new List<List<Coordinate>>();
        // The vertex lists are copied, so Reverse and the appends do not change the entities' own
        // lists.
        var remaining = segments.Select(s => s.ToList()).ToList();

        while (remaining.Count > 0)
        {
            var current = remaining[0];
            remaining.RemoveAt(0);

            var changed = true;
            // Repeats while the last pass attached a segment, because each attachment can expose a
            // new match at either end.
            while (changed)
            {
                changed = false;
                var end = current[^1];
                var start = current[0];

                if (current.Count >= 3 && start.IsCoincidentWith(end, Tolerance))
                {
                    current.RemoveAt(current.Count - 1);
                    closed.Add(current);
                    break;
                }

                for (var i = 0; i < remaining.Count; i++)
                {
                    var seg = remaining[i];
                    if (end.IsCoincidentWith(seg[0], Tolerance))
                    {
                        current.AddRange(seg.Skip(1));
                        remaining.RemoveAt(i);
                        changed = true;
                        break;
                    }
                    // Example: the chain A→B meets the segment C→B. The segment is reversed to B→C
                    // and C is appended.
                    if (end.IsCoincidentWith(seg[^1], Tolerance))
                    {
                        seg.Reverse();
                        current.AddRange(seg.Skip(1));
                        remaining.RemoveAt(i);
                        changed = true;
                        break;
                    }
                    if (start.IsCoincidentWith(seg[^1], Tolerance))
                    {
                        // The segment ends where the chain starts, so all its vertices except that
                        // shared last one are put in front.
                        current.InsertRange(0, seg.Take(seg.Count - 1));
                        remaining.RemoveAt(i);
                        changed = true;
                        break;
                    }
                    if (start.IsCoincidentWith(seg[0], Tolerance))
                    {
                        seg.Reverse();
                        current.InsertRange(0, seg.Take(seg.Count - 1));
                        remaining.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }
        }

        return closed;
    }
}
