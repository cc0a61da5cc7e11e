using System;
using System.Collections.Generic;
using System.Linq;
using DalveDex.Layout;

namespace DalveDex.Layout.Annotation;

/// <summary>Records the geometry already on a page and scores where new
/// labels and leaders may go.</summary>
public sealed class AnnotationSpace
{
    /// <summary>The cost of a collision.</summary>
    public const double Collision = 1000;
    /// <summary>Cell size of the spatial grid, in page units.</summary>
    private const double CellSize = 5;

    public PageRect Bounds { get; }
    /// <summary>How far around a label or a symbol to keep clear, in page units.</summary>
    public double Clearance { get; }

    /// <summary>
    /// These lists are only appended to and never shrink. Their indexes are what the grids, the
    /// removal flags and the owner lists store, so withdrawing an item sets a flag instead of
    /// deleting it.
    /// </summary>
    private readonly List<(PagePoint A, PagePoint B, ObstacleKind Kind, string Owner)> segments = [];
    private readonly List<(PagePoint Centre, double Radius, string Owner)> circles = [];
    private readonly List<(OrientedBox Box, string Owner)> texts = [];
    private readonly SpatialGrid segmentGrid = new(CellSize), circleGrid = new(CellSize), textGrid = new(CellSize);
    /// <summary>
    /// These flags run parallel to segments and texts. Symbols have no flag, so they cannot be
    /// withdrawn.
    /// </summary>
    private readonly List<bool> segmentRemoved = [], textRemoved = [];
    /// <summary>
    /// Only leader segments and label boxes are tracked by owner. Withdrawing an owner leaves its
    /// other segments and its symbols in place.
    /// </summary>
    private readonly Dictionary<string, List<(bool IsText, int Index)>> byAnnotation = [];

    public AnnotationSpace(PageRect bounds, double clearance)
    {
        Bounds = bounds;
        Clearance = clearance;
    }

    /// <summary>The label boxes recorded so far, with their owners.</summary>
    public IReadOnlyList<(OrientedBox Box, string Owner)> Texts => texts;

    /// <summary>The segments recorded so far, with their kind and owner.</summary>
    public IReadOnlyList<(PagePoint A, PagePoint B, ObstacleKind Kind, string Owner)> Segments => segments;

    /// <summary>Adds one straight segment. Leader segments are tracked by owner
    /// so they can be withdrawn.</summary>
    /// <param name="a"> One end of the segment.</param>
    /// <param name="b"> The other end of the segment.</param>
    /// <param name="kind"> How it is classified.</param>
    /// <param name="owner"> The annotation it belongs to.</param>
    public void AddSegment(PagePoint a, PagePoint b, ObstacleKind kind, string owner)
    {
        segments.Add((a, b, kind, owner));
        segmentRemoved.Add(false);
        // A segment is indexed by its unpadded bounding rectangle. Queries add their own
        // clearance.
        segmentGrid.Add(segments.Count - 1, Span(a, b, 0));
        if (kind == ObstacleKind.Leader)
            Track(owner, false, segments.Count - 1);
    }

    /// <summary>Adds each segment in <paramref name="points"/>, in the order given.</summary>
    public void AddPolyline(IReadOnlyList<PagePoint> points, ObstacleKind kind, string owner)
    {
        for (int i = 0; i + 1 < points.Count; i++)
            AddSegment(points[i], points[i + 1], kind, owner);
    }

    /// <summary>Adds a symbol's body as a circle.</summary>
    public void AddSymbol(PagePoint centre, double radius, string owner)
    {
        circles.Add((centre, radius, owner));
        circleGrid.Add(circles.Count - 1, new PageRect(centre.X - radius, centre.Y - radius, 2 * radius, 2 * radius));
    }

    /// <summary>Adds a label box.</summary>
    public void AddText(OrientedBox box, string owner)
    {
        texts.Add((box, owner));
        textRemoved.Add(false);
        textGrid.Add(texts.Count - 1, box.Bounds);
        Track(owner, true, texts.Count - 1);
    }

    /// <summary>Withdraws an annotation's geometry from the record.</summary>
    /// <param name="owner">The annotation to withdraw.</param>
    public IReadOnlyList<(bool IsText, int Index)> Remove(string owner)
    {
        if (!byAnnotation.TryGetValue(owner, out var items))
            return [];
        // Only items still present are lifted. Passing the returned list to Restore then brings
        // back exactly what this call took out, and not what was already withdrawn before.
        var lifted = items.Where(i => !(i.IsText ? textRemoved[i.Index] : segmentRemoved[i.Index])).ToList();
        foreach (var (isText, index) in lifted)
            (isText ? textRemoved : segmentRemoved)[index] = true;
        return lifted;
    }

    /// <summary>Puts lifted geometry back into the record.</summary>
    /// <param name="lifted">The withdrawn geometry.</param>
    public void Restore(IEnumerable<(bool IsText, int Index)> lifted)
    {
        ArgumentNullException.ThrowIfNull(lifted);
        foreach (var (isText, index) in lifted)
            (isText ? textRemoved : segmentRemoved)[index] = false;
    }

    /// <summary>The current length of each list, to be passed to
    /// <see cref="DiscardSince"/> later.</summary>
    public (int Segments, int Texts) Mark => (segments.Count, texts.Count);

    /// <summary>Withdraws everything added since <paramref name="mark"/> was taken.</summary>
    public void DiscardSince((int Segments, int Texts) mark)
    {
        // Items added after the mark are flagged rather than deleted, so indexes recorded by
        // earlier Remove calls stay valid.
        for (int i = mark.Segments; i < segments.Count; i++)
            segmentRemoved[i] = true;
        for (int i = mark.Texts; i < texts.Count; i++)
            textRemoved[i] = true;
    }

    private void Track(string owner, bool isText, int index)
    {
        if (!byAnnotation.TryGetValue(owner, out var list))
            byAnnotation[owner] = list = [];
        list.Add((isText, index));
    }

    /// <summary>The cost of putting a label's box here.</summary>
    /// <param name="box"> The label.</param>
    /// <param name="exemptSymbol"> A symbol this label is placed by.
    /// The label may sit within its clearance, but not on the symbol itself.</param>
    /// <param name="limit">A cost at which counting stops early.</param>
    public double TextCost(OrientedBox box, string? exemptSymbol = null, double limit = double.MaxValue)
    {
        double cost = 0;
        // A box running off the page costs 1e6, far above any one collision. The rest is still
        // counted unless the limit is already reached.
        if (box.Bounds.X < Bounds.X || box.Bounds.Y < Bounds.Y || box.Bounds.Right > Bounds.Right || box.Bounds.Bottom > Bounds.Bottom)
        {
            cost += 1e6;
            if (cost >= limit)
                return cost;
        }

        // The clearance is applied by growing the candidate box, not the obstacles. An obstacle
        // within Clearance of the label counts as a collision.
        var zone = box.Grow(Clearance);
        var envelope = zone.Bounds;
        foreach (int i in textGrid.Query(envelope))
        {
            if (textRemoved[i])
                continue;
            var (obstacle, _) = texts[i];
            // The cheap check on the bounding rectangles is made first, and the exact rotated box
            // test only runs when it passes.
            if (Overlaps(envelope, obstacle.Bounds) && zone.Intersects(obstacle))
                if ((cost += Collision) >= limit)
                    return cost;
        }
        foreach (int i in segmentGrid.Query(envelope))
        {
            if (segmentRemoved[i])
                continue;
            var (a, b, _, _) = segments[i];
            if (Overlaps(envelope, Span(a, b, 0)) && zone.Intersects(a, b))
                if ((cost += Collision) >= limit)
                    return cost;
        }
        foreach (int i in circleGrid.Query(envelope))
        {
            var (centre, radius, owner) = circles[i];
            if (!zone.Intersects(centre, radius))
                continue;
            // A label may sit within its own symbol's clearance, but not on the symbol.
            if (owner == exemptSymbol && !box.Intersects(centre, radius))
                continue;
            if ((cost += Collision) >= limit) return cost;
        }
        return cost;
    }

    /// <summary>The cost of drawing the segment from <paramref name="a"/> to
    /// <paramref name="b"/>.</summary>
    /// <param name="owner">The annotation the leader belongs to; its own geometry is skipped.</param>
    /// <param name="tip">The end of the leader at its target, if any. The part of the
    /// segment near it is not measured.</param>
    /// <param name="tipOwner">The owner of the target, whose geometry the leader may approach.</param>
    /// <param name="gridLine">Whether only label boxes count as obstacles.</param>
    /// <param name="limit">A cost at which counting stops early.</param>
    public double LeaderCost(
        PagePoint a, PagePoint b, string owner, PagePoint? tip, string? tipOwner, bool gridLine = false, double limit = double.MaxValue)
    {
        double cost = 0;
        if (!Bounds.Contains(a) || !Bounds.Contains(b))
        {
            cost += 1e6;
            if (cost >= limit)
                return cost;
        }
        var from = a;
        if (tip is { } t)
        {
            // The end that meets the target is pulled back by half the length or 2.5 times the
            // clearance, whichever is less. With a length of 20 and a clearance of 2, 5 units are
            // skipped, so the leader may approach its target.
            double len = Distance(a, b), pullBack = Math.Min(len * 0.5, Clearance * 2.5);
            if (Same(a, t) && len > 1e-9)
                from = new(a.X + (b.X - a.X) * pullBack / len, a.Y + (b.Y - a.Y) * pullBack / len);
            else if (Same(b, t) && len > 1e-9)
                b = new(b.X + (a.X - b.X) * pullBack / len, b.Y + (a.Y - b.Y) * pullBack / len);
        }
        // The query envelope is padded by twice the clearance, which covers the grown label boxes
        // and the distance margins tested below.
        var envelope = Span(from, b, Clearance * 2);

        foreach (int i in textGrid.Query(envelope))
        {
            if (textRemoved[i])
                continue;
            var (box, textOwner) = texts[i];
            if (textOwner != owner && Overlaps(envelope, box.Bounds) && box.Grow(Clearance).Intersects(from, b))
                if ((cost += Collision) >= limit)
                    return cost;
        }
        // Grid lines are only priced against label boxes. Segments and symbols are ignored.
        if (gridLine)
            return cost;
        foreach (int i in segmentGrid.Query(envelope))
        {
            if (segmentRemoved[i])
                continue;
            var (p, q, kind, segmentOwner) = segments[i];
            if (segmentOwner == owner || !Overlaps(envelope, Span(p, q, 0)))
                continue;
            bool tipSegment = segmentOwner == tipOwner;
            // An actual crossing always costs. Otherwise a near miss costs only within the
            // clearance for another leader, or within 0.6 of it for other kinds. Segments owned by
            // the tip's owner are exempt from the near-miss test.
            if (!Crosses(from, b, p, q) && (tipSegment || SegmentDistance(from, b, p, q) >= Clearance * (kind == ObstacleKind.Leader ? 1.0 : 0.6)))
                continue;
            if ((cost += Collision) >= limit)
                return cost;
        }
        foreach (int i in circleGrid.Query(envelope))
        {
            var (centre, radius, symbolOwner) = circles[i];
            // The tip owner's symbols never count. Any other symbol costs when the leader comes
            // within its radius plus half the clearance.
            if (symbolOwner == tipOwner || PointSegmentDistance(centre, from, b) >= radius + Clearance * 0.5)
                continue;
            if ((cost += Collision) >= limit)
                return cost;
        }
        return cost;
    }

    /// <summary>The owners of the annotation already in a box's way.
    /// Includes "the frame" when the box runs past the page bounds.</summary>
    public IReadOnlyList<string> Touching(OrientedBox box)
    {
        var zone = box.Grow(Clearance);
        var envelope = zone.Bounds;
        var found = new List<string>();
        // The frame check here uses the grown envelope, so a box within the clearance of the page
        // edge also reports the frame, unlike TextCost.
        if (envelope.X < Bounds.X || envelope.Y < Bounds.Y || envelope.Right > Bounds.Right || envelope.Bottom > Bounds.Bottom)
            found.Add("the frame");
        found.AddRange(textGrid.Query(envelope).Where(i => !textRemoved[i] && zone.Intersects(texts[i].Box)).Select(i => texts[i].Owner));
        found.AddRange(segmentGrid.Query(envelope).Where(i => !segmentRemoved[i] && zone.Intersects(segments[i].A, segments[i].B)).Select(i => segments[i].Owner));
        found.AddRange(circleGrid.Query(envelope).Where(i => zone.Intersects(circles[i].Centre, circles[i].Radius)).Select(i => circles[i].Owner));
        return [.. found.Distinct()];
    }

    /// <summary>The owners of the annotation a proposed leader crosses,
    /// or comes near. Includes "the frame" when an end lies off the page.</summary>
    public IReadOnlyList<string> Touching(
        PagePoint a, PagePoint b, string owner, PagePoint? tip, string? tipOwner, bool gridLine = false)
    {
        var found = new List<string>();
        if (!Bounds.Contains(a) || !Bounds.Contains(b))
            found.Add("the frame");
        var from = a;
        // This mirrors LeaderCost but shortens only the a end. A tip matching b is not trimmed
        // here.
        if (tip is { } t && Same(a, t) && Distance(a, b) > 1e-9)
        {
            double len = Distance(a, b), pullBack = Math.Min(len * 0.5, Clearance * 2.5);
            from = new(a.X + (b.X - a.X) * pullBack / len, a.Y + (b.Y - a.Y) * pullBack / len);
        }
        var envelope = Span(from, b, Clearance * 2);
        found.AddRange(
            textGrid.Query(envelope)
                .Where(i => !textRemoved[i] && texts[i].Owner != owner && texts[i].Box.Grow(Clearance).Intersects(from, b))
                .Select(i => texts[i].Owner));
        found.AddRange(
            segmentGrid.Query(envelope)
                .Where(i => !gridLine)
                .Where(i =>
                {
                    var (p, q, kind, o) = segments[i];
                    return !segmentRemoved[i] && o != owner &&
                        (Crosses(from, b, p, q) ||
                         (o != tipOwner && SegmentDistance(from, b, p, q) < Clearance * (kind == ObstacleKind.Leader ? 1.0 : 0.6)));
                })
                .Select(i => $"{segments[i].Kind} {segments[i].Owner}"));
        found.AddRange(
            circleGrid.Query(envelope)
                .Where(i => !gridLine && circles[i].Owner != tipOwner && PointSegmentDistance(circles[i].Centre, from, b) < circles[i].Radius + Clearance * 0.5)
                .Select(i => $"symbol {circles[i].Owner}"));
        return [.. found.Distinct()];
    }

    /// <summary>How many recorded segments and symbols a finished leader crosses,
    /// skipping those of <paramref name="exemptOwners"/>.</summary>
    public int Crossings(IReadOnlyList<PagePoint> points, IReadOnlySet<string> exemptOwners)
    {
        int count = 0;
        for (int pi = 0; pi + 1 < points.Count; pi++)
        {
            // The 0.01 padding keeps horizontal or vertical segments from giving a zero-width
            // query rectangle.
            var envelope = Span(points[pi], points[pi + 1], 0.01);
            foreach (int i in segmentGrid.Query(envelope))
            {
                var (p, q, _, owner) = segments[i];
                if (!segmentRemoved[i] && !exemptOwners.Contains(owner) && Crosses(points[pi], points[pi + 1], p, q))
                    count++;
            }
            foreach (int i in circleGrid.Query(envelope))
            {
                var (centre, radius, owner) = circles[i];
                // A symbol counts as crossed only when the leader passes strictly inside its
                // radius, with no clearance added.
                if (!exemptOwners.Contains(owner) && PointSegmentDistance(centre, points[pi], points[pi + 1]) < radius)
                    count++;
            }
        }
        return count;
    }

    public static double Distance(PagePoint a, PagePoint b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    public static bool Crosses(PagePoint p1, PagePoint p2, PagePoint q1, PagePoint q2)
    {
        static double Cross(PagePoint o, PagePoint e, PagePoint f) =>
            (e.X - o.X) * (f.Y - o.Y) - (e.Y - o.Y) * (f.X - o.X);
        double d1 = Cross(q1, q2, p1), d2 = Cross(q1, q2, p2), d3 = Cross(p1, p2, q1), d4 = Cross(p1, p2, q2);
        // Only strict crossings count. Touching, a shared end point or collinear overlap all give
        // false, because a zero cross product fails every test.
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    public static double PointSegmentDistance(PagePoint p, PagePoint a, PagePoint b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, lengthSquared = dx * dx + dy * dy;
        // The projection is clamped to the segment ends. When the segment has zero length, a is
        // used.
        double u = lengthSquared <= 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1);
        double ex = a.X + u * dx - p.X, ey = a.Y + u * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    public static double SegmentDistance(PagePoint p1, PagePoint p2, PagePoint q1, PagePoint q2)
    {
        if (Crosses(p1, p2, q1, q2))
            return 0;
        return Math.Min(Math.Min(PointSegmentDistance(p1, q1, q2), PointSegmentDistance(p2, q1, q2)),
            Math.Min(PointSegmentDistance(q1, p1, p2), PointSegmentDistance(q2, p1, p2)));
    }

    private static PageRect Span(PagePoint a, PagePoint b, double pad)
    {
        double x = Math.Min(a.X, b.X) - pad, y = Math.Min(a.Y, b.Y) - pad;
        return new PageRect(x, y, Math.Abs(b.X - a.X) + 2 * pad, Math.Abs(b.Y - a.Y) + 2 * pad);
    }

    private static bool Overlaps(PageRect a, PageRect b) =>
        a.X <= b.Right && b.X <= a.Right && a.Y <= b.Bottom && b.Y <= a.Bottom;

    private static bool Same(PagePoint a, PagePoint b) =>
        Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9;

    /// <summary>Maps each item's bounds to the cells it overlaps,
    /// so a region query can find it without scanning the rest of the space.</summary>
    private sealed class SpatialGrid
    {
        private double cell;
        private readonly Dictionary<long, List<int>> cells = [];
        private int[] seen = new int[64];
        private int stamp;
        private readonly List<int> found = [];

        public SpatialGrid(double cell) => this.cell = cell;

        public void Add(int index, PageRect bounds)
        {
            var (ix0, iy0, ix1, iy1) = Range(bounds);
            for (int ix = ix0; ix <= ix1; ix++)
            {
                for (int iy = iy0; iy <= iy1; iy++)
                {
                    // The cell key packs ix into the high 32 bits and iy into the low 32 bits. The
                    // cast to uint keeps a negative iy from sign-extending over ix.
                    long key = ((long)ix << 32) ^ (uint)iy;
                    if (!cells.TryGetValue(key, out var list))
                        cells[key] = list = [];
                    list.Add(index);
                }
            }
            // The seen array must cover every index that Query may meet. It at least doubles, so
            // growth is amortised.
            if (index >= seen.Length)
                Array.Resize(ref seen, Math.Max(index + 1, seen.Length * 2));
        }

        /// <summary>Lists the item indexes whose cells overlap
        /// <paramref name="bounds"/>, each counted once even if it reaches more than one cell.
        /// The returned list is reused by the next query.</summary>
        public List<int> Query(PageRect bounds)
        {
            var (ix0, iy0, ix1, iy1) = Range(bounds);
            found.Clear();
            // Stamps mark which indexes have been seen in this query without clearing the array
            // each time. The array is cleared only when the counter would wrap.
            if (++stamp == int.MaxValue)
            {
                Array.Clear(seen);
                stamp = 1;
            }
            for (int ix = ix0; ix <= ix1; ix++)
            {
                for (int iy = iy0; iy <= iy1; iy++)
                {
                    if (!cells.TryGetValue(((long)ix << 32) ^ (uint)iy, out var list))
                        continue;
                    foreach (int index in list)
                    {
                        if (seen[index] == stamp)
                            continue;
                        seen[index] = stamp;
                        found.Add(index);
                    }
                }
            }
            return found;
        }

        private (int Ix0, int Iy0, int Ix1, int Iy1) Range(PageRect r) =>
            (CellIndex(r.X / cell), CellIndex(r.Y / cell), CellIndex(r.Right / cell), CellIndex(r.Bottom / cell));

        /// <summary>The cell index for a coordinate in cell units, clamped to the grid's range.</summary>
        internal static int CellIndex(double v) => (int)Math.Clamp(Math.Floor(v), -100_000, 100_000);
    }
}
