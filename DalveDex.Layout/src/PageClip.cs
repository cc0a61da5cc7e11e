namespace DalveDex.Layout;

/// <summary>Clips a line segment to a rectangle by Liang-Barsky.</summary>
public static class PageClip
{
    /// <summary>The part of the line from <paramref name="from"/> to <paramref name="to"/> that lies inside <paramref name="region"/>, or <see langword="null"/> if none does.</summary>
    public static (PagePoint From, PagePoint To)? ClipLine(PageRect region, PagePoint from, PagePoint to)
    {
        if (!region.IsUsable)
        {
            return null;
        }

        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        // A zero-length segment is kept only if its point lies in the region.
        if (dx == 0 && dy == 0)
        {
            return region.Contains(from) ? (from, to) : null;
        }

        // Liang-Barsky: p and q for each edge of the region narrow t0 and t1.
        double t0 = 0, t1 = 1;
        ReadOnlySpan<(double P, double Q)> edges =
        [
            (-dx, from.X - region.X),
            (dx, region.Right - from.X),
            (-dy, from.Y - region.Y),
            (dy, region.Bottom - from.Y),
        ];
        foreach (var (p, q) in edges)
        {
            // The line runs parallel to this edge: it is wholly outside if q < 0, otherwise this
            // edge sets no limit.
            if (p == 0)
            {
                if (q < 0)
                {
                    return null;
                }

                continue;
            }

            var ratio = q / p;
            if (p < 0)
            {
                if (ratio > t1)
                {
                    return null;
                }

                t0 = Math.Max(t0, ratio);
            }
            else
            {
                if (ratio < t0)
                {
                    return null;
                }

                t1 = Math.Min(t1, ratio);
            }
        }

        // The entry point lies past the exit point, so the segment misses the region.
        if (t0 > t1)
        {
            return null;
        }

        // The result keeps the input direction, from toward to.
        return (
            new PagePoint(from.X + (t0 * dx), from.Y + (t0 * dy)),
            new PagePoint(from.X + (t1 * dx), from.Y + (t1 * dy)));
    }
}
