using System.Collections.Generic;

namespace DalveDex.Layout.Rendering;

/// <summary>Where a label ended up.</summary>
/// <param name="Text">The text.</param>
/// <param name="Anchor">Where its lower-left corner sits.</param>
/// <param name="Bounds">The area it covers, for collision with the next label.</param>
/// <param name="WasPlaced">Whether a clear position was found; when false it sits at the first position tried, clear or not.</param>
public sealed record PlacedLabel(string Text, PagePoint Anchor, PageRect Bounds, bool WasPlaced);

/// <summary>
/// Places point labels on the sheet so they avoid one another and the symbols and lines
/// reserved around them. Each label takes the first of several positions around its point
/// that is on the page and clear, falling back to the first position tried when nothing is;
/// that keeps every label beside the feature it names.
/// </summary>
public sealed class LabelPlacer
{
    /// <summary>
    /// Labels placed earlier are added here as well, so the order of Place calls decides who gets
    /// the best spot: a later label routes around every earlier one.
    /// </summary>
    private readonly List<PageRect> obstacles = [];

    /// <summary>Gap, in millimetres, kept between a label and whatever it lands against, so strokes do not nearly touch.</summary>
    public const double ClearanceMillimetres = 0.6;

    /// <summary>Records an area already covered, for instance a symbol, so labels move away from it.</summary>
    public void Reserve(PageRect region)
    {
        // Zero-size or otherwise unusable regions are dropped so they never block a candidate.
        if (region.IsUsable)
            obstacles.Add(region);
    }

    /// <summary>Records several areas already covered.</summary>
    public void ReserveAll(IEnumerable<PageRect> regions)
    {
        ArgumentNullException.ThrowIfNull(regions);
        foreach (var region in regions) Reserve(region);
    }

    /// <summary>
    /// Places one label close to its point, at the given offset distance.
    /// </summary>
    /// <param name="text">The text to place.</param>
    /// <param name="point">The page point the label names.</param>
    /// <param name="width">Width of the text in millimetres.</param>
    /// <param name="height">Height of the text in millimetres.</param>
    /// <param name="bounds">The drawable area, so a label does not run off the page.</param>
    /// <param name="offset">Distance from the point at which the positions are tried, in millimetres.</param>
    public PlacedLabel Place(string text, PagePoint point, double width, double height, PageRect bounds, double offset = 1.6)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Eight directions; the first candidate that is on the page and clear of
        // everything already reserved wins.
        (double dx, double dy)[] directions =
        [
            (1, -1), (-1, -1), (1, 1), (-1, 1), (0, -1.2), (0, 1.2), (1.3, 0), (-1.3, 0),
        ];

        PageRect? tried = null;
        foreach (var (dx, dy) in directions)
        {
            double anchorX = point.X + dx * offset, anchorY = point.Y + dy * offset;
            // Keep the box on the side of the point it is offset towards, so a label never
            // straddles the point it names.
            double left = dx < 0 ? anchorX - width : anchorX;
            // Page Y grows downward, so for upward and level directions the box's top edge sits one
            // text height above the anchor, and for downward directions it sits at the anchor; the
            // label's anchor is the box's lower-left corner. With offset 1.6 and direction (1, -1), a 10
            // by 3 label for point (50, 40) gets anchor (51.6, 38.4) and box (51.6, 35.4, 10, 3).
            double top = dy > 0 ? anchorY : anchorY - height;
            var candidate = new PageRect(left, top, width, height);
            // Only the first direction's box is kept for the fallback, so an unplaced label still
            // sits up and to the right of its point.
            tried ??= candidate;
            // A candidate that runs off the drawable area is skipped even when it is clear.
            if (!bounds.Contains(candidate) || CollidesWithAnything(candidate)) continue;

            // Reserving the winner here is what keeps the next label off it.
            obstacles.Add(candidate);
            return new PlacedLabel(text, new PagePoint(dx < 0 ? anchorX - width : anchorX, candidate.Bottom), candidate, true);
        }

        // No clear spot: take the first position tried, and reserve it anyway so the next
        // label routes around it.
        var fallback = tried ?? new PageRect(point.X, point.Y - height, width, height);
        // The fallback is reserved without any check, so it may overlap existing obstacles, and
        // later labels still avoid it.
        obstacles.Add(fallback);
        return new PlacedLabel(text, new PagePoint(fallback.X, fallback.Bottom), fallback, false);
    }

    /// <summary>Everything reserved so far, in page millimetres.</summary>
    public IReadOnlyList<PageRect> Obstacles => obstacles;

    /// <summary>True when a candidate box would touch anything reserved.</summary>
    private bool CollidesWithAnything(PageRect box)
    {
        // Only the candidate is grown by the clearance, on every side, so the gap applies once. A
        // 10 by 3 box is tested as 11.2 by 4.2.
        var padded = new PageRect(box.X - ClearanceMillimetres, box.Y - ClearanceMillimetres,
                                  box.Width + 2 * ClearanceMillimetres, box.Height + 2 * ClearanceMillimetres);
        foreach (var obstacle in obstacles)
            if (padded.Intersects(obstacle)) return true;
        return false;
    }
}
