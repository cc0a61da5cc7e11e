using DalveDex.Geometry;

namespace DalveDex.Layout;

/// <summary>
/// The fixed region, the inset and the sizing rule shared by every key plan,
/// and the outline of its frame.
/// </summary>
public static class KeyPlanFrame
{
    /// <summary>The line reserved above each plan for its own heading.</summary>
    public const double CaptionHeight = 12;

    /// <summary>Breathing space left inside the conservative outline.</summary>
    public const double BreathingSpace = 0.05;

    /// <summary>The usable drawing area, inset inside the caption and border.</summary>
    public static PageRect DrawingArea(PageRect region)
        => region.Inset(6, CaptionHeight - 2, 6, 14);

    /// <summary>
    /// The scale for a plan drawn from its content: the smallest candidate at
    /// which the control fits, or the stated scale.
    /// </summary>
    public static (ScaleChoice Choice, PlanProjection Projection) Compose(
        PageRect region, KeyPlanContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return Compose(region, content.Extent, content.Scale);
    }

    /// <summary>
    /// The scale for any plan whose drawing is visible on the page: the
    /// smallest candidate at which the extent fits, or the stated scale,
    /// noting whether the extent fits at it.
    /// </summary>
    public static (ScaleChoice Choice, PlanProjection Projection) Compose(
        PageRect region, BoundingBox extent, PlanScale? scale)
    {
        // Both branches measure against the inset area, so the caption line and border margins are
        // never drawn over.
        var drawing = DrawingArea(region);
        // A stated scale is kept even when the extent does not fit; the choice records whether it
        // is a candidate and adds a note instead of replacing it.
        var choice = scale is { } stated
            ? new ScaleChoice(
                stated,
                KeyPlanContent.CandidateScales.Contains((int)stated.Denominator),
                0,
                ScaleEngine.Fits(stated, extent, drawing, 0)
                    ? $"Key plan {stated} was set manually."
                    : $"Key plan {stated} was set manually, but the control does not fit at that scale.")
            : ScaleEngine.Choose(new ScaleRequest(extent, drawing, KeyPlanContent.CandidateScales, BreathingSpace));
        // The projection centres the extent in the inset drawing area, not the whole region.
        return (choice, new PlanProjection(choice.Scale, drawing, extent.Centre));
    }

    /// <summary>
    /// The frame's page polygon: the region's corners, the region
    /// with rounded corners, or the convex hull of the control marks and
    /// boxes clamped to the region.
    /// </summary>
    public static PagePoint[] Outline(PageRect region, KeyPlanFrameShape shape,
        IReadOnlyList<PagePoint> points, IReadOnlyList<PageRect> boxes)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(boxes);
        var outline = Corners(region);
        switch (shape)
        {
            case KeyPlanFrameShape.RoundedRectangle:
            {
                // Each corner is a quarter-circle (six intervals per corner).
                var radius = Math.Min(8, Math.Min(region.Width, region.Height) * 0.08);
                // Centre and start angle of each corner.
                (double X, double Y, double Start)[] corners =
                [
                    (region.X + radius, region.Y + radius, Math.PI),
                    (region.Right - radius, region.Y + radius, -Math.PI / 2.0),
                    (region.Right - radius, region.Bottom - radius, 0),
                    (region.X + radius, region.Bottom - radius, Math.PI / 2.0),
                ];
                var rounded = new List<PagePoint>();
                foreach (var (x, y, angle) in corners)
                    for (var i = 0; i <= 6; i++)
                    {
                        // Seven samples per corner, from the start angle through a quarter turn,
                        // so the last point of one corner and the first of the next are joined by
                        // a straight side.
                        var theta = angle + Math.PI / 2.0 * i / 6.0;
                        rounded.Add(new PagePoint(x + radius * Math.Cos(theta), y + radius * Math.Sin(theta)));
                    }
                return [.. rounded];
            }
            case KeyPlanFrameShape.FittedPolygon:
            {
                var all = new List<PagePoint>();
                // Each control mark is widened to a 32-unit square so the hull leaves room around
                // the symbol.
                foreach (var point in points)
                    all.AddRange(
                    [
                        new PagePoint(point.X - 16, point.Y - 16),
                        new PagePoint(point.X + 16, point.Y - 16),
                        new PagePoint(point.X + 16, point.Y + 16),
                        new PagePoint(point.X - 16, point.Y + 16),
                    ]);
                foreach (var box in boxes)
                    all.AddRange(
                    [
                        new PagePoint(box.X, box.Y), new PagePoint(box.Right, box.Y),
                        new PagePoint(box.Right, box.Bottom), new PagePoint(box.X, box.Bottom),
                    ]);
                // Clamping keeps a mark near the edge from pushing the hull outside the region; a
                // 16-unit square round a mark at x = 5 in a region starting at 0 is cut to start
                // at 0.
                var clamped = all.Select(p => new PagePoint(
                    Math.Clamp(p.X, region.X, region.Right),
                    Math.Clamp(p.Y, region.Y, region.Bottom))).ToList();
                // Each mark adds four points and each box four, so any input at all reaches three;
                // only an empty drawing falls back to the rectangle.
                return clamped.Count >= 3
                    ? ConvexHull(clamped)
                    // A drawing with no marks at all has no hull.
                    : outline;
            }
            default:
                return outline;
        }
    }

    /// <summary>
    /// The region's own corners: top left, top right, bottom right, bottom left.
    /// </summary>
    private static PagePoint[] Corners(PageRect region) =>
    [
        new PagePoint(region.X, region.Y),
        new PagePoint(region.Right, region.Y),
        new PagePoint(region.Right, region.Bottom),
        new PagePoint(region.X, region.Bottom),
    ];

    /// <summary>
    /// The smallest page y at which the outline's edges cross the given page x,
    /// or null where no edge crosses it.
    /// </summary>
    public static double? TopAt(IReadOnlyList<PagePoint> outline, double x)
    {
        ArgumentNullException.ThrowIfNull(outline);
        double? top = null;
        for (var i = 0; i < outline.Count; i++)
        {
            var a = outline[i];
            // The modulo wraps the last vertex back to the first, so the closing edge is tested
            // too; an empty outline never enters the loop and yields null.
            var b = outline[(i + 1) % outline.Count];
            // Both orderings are tested so an edge counts whichever way it runs; a vertex exactly
            // at x is matched by both edges that meet there.
            if ((a.X <= x && b.X >= x) || (b.X <= x && a.X >= x))
            {
                // A vertical edge has no single y at x, so its upper end is taken instead of
                // dividing by a near-zero width.
                var y = Math.Abs(b.X - a.X) < 1e-9 ? Math.Min(a.Y, b.Y)
                    : a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X);
                top = !top.HasValue ? y : Math.Min(top.Value, y);
            }
        }
        return top;
    }

    /// <summary>Andrew's monotone chain over the distinct points.</summary>
    private static PagePoint[] ConvexHull(List<PagePoint> points)
    {
        // Duplicates are removed first because overlapping mark squares and box corners often
        // coincide, and repeated points would upset the turn test.
        var sorted = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();

        Func<PagePoint, PagePoint, PagePoint, double> cross =
            (o, a, b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        // Fewer than three distinct points cannot form a hull, so they are returned as they are.
        if (sorted.Count < 3)
            return [.. sorted];

        var hull = new List<PagePoint>();
        // The forward pass builds one chain and the reversed pass the other; together they close
        // the hull.
        foreach (var sequence in new[] { sorted, sorted.AsEnumerable().Reverse() })
        {
            var chainStart = hull.Count;
            foreach (var point in sequence)
            {
                // A turn that is not strictly counter-clockwise pops the last point, so collinear
                // points are dropped and only corners remain; chainStart keeps the second chain from
                // popping the first.
                while (hull.Count >= chainStart + 2 && cross(hull[^2], hull[^1], point) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(point);
            }
            // The last point of each chain repeats the first of the other.
            hull.RemoveAt(hull.Count - 1);
        }
        return [.. hull];
    }

    /// <summary>The drawing's scale statement — the plan's ratio, thousands separated.</summary>
    public static string ScaleText(PlanScale scale)
        => "1:" + scale.Denominator.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
}
