using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>The order/family of a control point, derived from its feature name.</summary>
public static class ControlClassification
{
    /// <summary>Standard control families, from first order through tertiary.</summary>
    public static IReadOnlyList<string> Families { get; } = ["XTT", "XT", "MCS-P", "LCS-P", "YTT", "YT", "MCS-S", "LCS-S", "ZTT", "MCS-T", "LCS-T", "PBC", "PBCA", "PBS", "PBU", "PBG", "PBP", "PBK"];

    public static IReadOnlyList<string> FamiliesOf(ControlOrder order) => order switch
    {
        ControlOrder.First => ["XTT", "XT", "MCS-P", "LCS-P"],
        ControlOrder.Second => ["YTT", "YT", "MCS-S", "LCS-S"],
        ControlOrder.Third => ["ZTT", "MCS-T", "LCS-T"],
        _ => ["PBC", "PBCA", "PBS", "PBU", "PBG", "PBP", "PBK"]
    };

    /// <summary>
    /// Returns null when the family belongs to no order.
    /// </summary>
    public static ControlOrder? OrderOf(string family)
    {
        foreach (var o in Enum.GetValues<ControlOrder>())
        {
            // A null family is treated as empty and so matches no order.
            if (FamiliesOf(o).Contains(family ?? string.Empty, StringComparer.OrdinalIgnoreCase)) return o;
        }
        return null;
    }

    public static string SymbolFor(ControlOrder order) => order switch
    {
        ControlOrder.First => "Triangle",
        ControlOrder.Second => "Survey control",
        ControlOrder.Third => "Circle",
        _ => "Tertiary"
    };

    public static string Describe(ControlOrder order) => order == ControlOrder.Tertiary ? "Tertiary" : order + " Order";

    /// <summary>Upper-cases and removes internal white space; the canonical form of a feature name.</summary>
    public static string Normalize(string name)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in name ?? string.Empty)
        {
            if (!char.IsWhiteSpace(c)) sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    // Longer prefixes first so "PBCA" is not read as "PBC" and "XTT" is not read as "XT".
    private static readonly (string Family, ControlOrder Order)[] Prefixes =
    [
        ("PBCA", ControlOrder.Tertiary), ("PBC", ControlOrder.Tertiary), ("PBS", ControlOrder.Tertiary),
        ("PBU", ControlOrder.Tertiary), ("PBG", ControlOrder.Tertiary), ("PBP", ControlOrder.Tertiary),
        ("PBK", ControlOrder.Tertiary),
        ("XTT", ControlOrder.First), ("XT", ControlOrder.First),
        ("YTT", ControlOrder.Second), ("YT", ControlOrder.Second), ("ZTT", ControlOrder.Third)
    ];

    /// <summary>Classifies a feature name; returns null when it is not a control marker.</summary>
    public static ControlClass? Classify(string name)
    {
        // Whitespace is dropped before matching, so "pbc 12" classifies like "PBC12".
        var n = Normalize(name);
        foreach (var (family, order) in Prefixes)
        {
            // The order of Prefixes matters here: the first family whose prefix matches wins.
            if (n.StartsWith(family, StringComparison.Ordinal) && HasNumber(n, family.Length)) return new(order, family, n);
        }
        // MCS/LCS use a trailing P/S/T order letter (MCS0009-P, LCS-2-P).
        foreach (var prefix in new[] { "MCS", "LCS" })
        {
            if (n.StartsWith(prefix, StringComparison.Ordinal) && HasNumber(n, prefix.Length))
            {
                // The last character of the whole normalized name picks the order, so "MCS0009-P"
                // gives First and the family "MCS-P".
                var order = n[^1] switch { 'P' => ControlOrder.First, 'S' => ControlOrder.Second, 'T' => ControlOrder.Third, _ => (ControlOrder?)null };
                // An MCS or LCS name without a P, S or T at the end is not a control, and the LCS
                // check is not tried.
                if (order is not { } co) return null;
                return new(co, prefix + "-" + n[^1], n);
            }
        }
        return null;
    }

    /// <summary>
    /// Separators such as "-", ".", "/" and "_" may sit between the prefix and the number, so
    /// "XT-12" and "XT12" both count, while "XTRA" does not.
    /// </summary>
    private static bool HasNumber(string n, int from)
    {
        var i = from;
        while (i < n.Length && (n[i] is '-' or '.' or '/' or '_')) i++;
        return i < n.Length && char.IsAsciiDigit(n[i]);
    }
}

/// <summary>A control point as read from a drawing.</summary>
public sealed record IndexedControl(long Id, string Name, Coordinate Position, ControlClass Class);

/// <summary>A candidate control and how close it is to a query point.</summary>
public sealed record NearbyControl(IndexedControl Control, Distance Distance, Bearing Bearing);

/// <summary>
/// A uniform grid index over control points so candidate generation stops scanning the whole
/// drawing per survey point. Lookups grow outward ring by ring and stop once no farther ring
/// could still hold a closer candidate.
/// </summary>
public sealed class ControlIndex
{
    private readonly double cell;
    private readonly Dictionary<string, Dictionary<(long X, long Y), List<IndexedControl>>> grids = new(StringComparer.OrdinalIgnoreCase);

    public ControlIndex(IEnumerable<IndexedControl> controls, double cellMetres = 1000)
    {
        ArgumentNullException.ThrowIfNull(controls);
        cell = cellMetres;
        foreach (var c in controls)
        {
            // Grids are keyed by family without regard to case, matching how Nearest and Within
            // look them up.
            if (!grids.TryGetValue(c.Class.Family, out var grid)) grids[c.Class.Family] = grid = [];
            var k = Key(c.Position);
            if (!grid.TryGetValue(k, out var bucket)) grid[k] = bucket = [];
            bucket.Add(c);
            Count++;
        }
    }

    public int Count { get; }

    /// <summary>Up to <paramref name="count"/> nearest controls of a family.</summary>
    public IReadOnlyList<NearbyControl> Nearest(string family, Coordinate from, int count = 3)
    {
        if (count <= 0 || !grids.TryGetValue(family, out var grid) || grid.Count == 0) return [];

        var (cx, cy) = Key(from);
        var found = new List<(double Distance, IndexedControl Control)>();
        var total = grid.Values.Sum(l => (long)l.Count);

        for (long ring = 0; ; ring++)
        {
            for (var x = cx - ring; x <= cx + ring; x++)
            {
                for (var y = cy - ring; y <= cy + ring; y++)
                {
                    // Only cells on the edge of the square are read, so each bucket joins the
                    // candidates exactly once.
                    if (Math.Max(Math.Abs(x - cx), Math.Abs(y - cy)) != ring) continue; // outer ring only
                    if (grid.TryGetValue((x, y), out var bucket)) found.AddRange(bucket.Select(c => (SurveyMath.HorizontalDistance(from, c.Position).Metres, c)));
                }
            }

            // Once we have enough and the next ring is farther than the worst kept result, no candidate can win.
            if (found.Count >= Math.Min(count, total))
            {
                var worst = found.OrderBy(f => f.Distance).Take(count).Last().Distance;
                // Stop once the worst kept distance fits inside this ring's radius, since every
                // cell of the next ring lies at least ring × cell metres from the query point.
                // With 1000 m cells, ring 2 and a worst of 1800 m, ring 3 can hold nothing nearer
                // than 2000 m, so the search ends.
                if (worst <= ring * cell) break;
            }
            // Guards the loop from spinning forever, for example when the cell size is zero or not
            // a number.
            if (ring > 100_000) break;
        }

        // Ties on distance fall back to the normalized name, so equal distances always come back
        // in the same order.
        return [.. found.OrderBy(f => f.Distance).ThenBy(f => f.Control.Class.NormalizedName, StringComparer.Ordinal).Take(count)
            .Select(f => new NearbyControl(f.Control, Distance.FromMetres(f.Distance), SurveyMath.Inverse(from, f.Control.Position).Bearing))];
    }

    /// <summary>Every control inside <paramref name="box"/>, optionally of one family (for the overlay).</summary>
    public IEnumerable<IndexedControl> Within(BoundingBox box, string? family = null)
    {
        var (x0, y0) = Key(new Coordinate(box.MinEasting, box.MinNorthing));
        var (x1, y1) = Key(new Coordinate(box.MaxEasting, box.MaxNorthing));
        // An oversized box yields nothing rather than throwing; it is checked before any family is
        // scanned.
        if ((x1 - x0 + 1) * (y1 - y0 + 1) > 1_000_000) yield break; // a request for the whole world is an error, not a view
        foreach (var (name, grid) in grids)
        {
            if (family is not null && !string.Equals(name, family, StringComparison.OrdinalIgnoreCase)) continue;
            for (var x = x0; x <= x1; x++)
            {
                for (var y = y0; y <= y1; y++)
                {
                    if (!grid.TryGetValue((x, y), out var bucket)) continue;
                    // Buckets cover whole cells, so points in edge cells are tested against the
                    // box itself.
                    foreach (var c in bucket.Where(c => box.Contains(c.Position))) yield return c;
                }
            }
        }
    }

    /// <summary>
    /// Floor rather than a cast keeps negative coordinates in the right cell: -1 with 1000 m cells
    /// maps to -1, not 0.
    /// </summary>
    private (long X, long Y) Key(Coordinate c) => ((long)Math.Floor(c.Easting / cell), (long)Math.Floor(c.Northing / cell));
}

/// <summary>A survey/grade point from the job list, with the layer it was drawn on.</summary>
public sealed record SourcePoint(Coordinate Position, string Layer, string EntityType);
