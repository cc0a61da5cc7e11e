using System.Text.RegularExpressions;
using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// One candidate group of control stations and the evidence behind it: how close the chosen three are overall,
/// how evenly they surround the parcel, and whether the parcel lies within the triangle that they form.
/// </summary>
public sealed record ControlGroupSuggestion(
    string Family,
    IReadOnlyList<IndexedControl> Controls,
    IReadOnlyList<double> Distances,
    double MeanDistanceMetres,
    double MinimumAngleDegrees,
    bool ParcelInside,
    double ParcelOutsideMetres,
    double Score,
    string Explanation);

/// <summary>
/// The reasons the project database cannot supply a good answer, plus the best of what it could supply.
/// Reporting the rejects matters as much as the survivors: the surveyor sees why no group of three was found -
/// too few stations, stations nearly in one straight line, or stations too close together.
/// </summary>
public sealed record ControlRecommendation(IReadOnlyList<ControlGroupSuggestion> Suggestions, IReadOnlyList<string> Rejected)
{
    public ControlGroupSuggestion? Best => Suggestions.Count > 0 ? Suggestions[0] : null;
}

/// <summary>
/// Recommends the three control stations to work with from an indexed project control database: nearest first,
/// rejecting any group whose stations are nearly co-linear or so close together that they cannot define a
/// position, preferring those that enclose the parcel and those that form a series of consecutive points.
/// </summary>
public static partial class ControlRecommender
{
    /// <summary>Nearest stations within each family that are considered as candidates.</summary>
    public const int CandidatesPerFamily = 9;

    /// <summary>Below this angle at any corner the three stations are nearly co-linear: the group is not used.</summary>
    public const double MinimumAcceptableAngle = 15;

    /// <summary>Stations closer together than this cannot define a position independently.</summary>
    public const double MinimumSpacingMetres = 20;

    public static ControlRecommendation Recommend(IEnumerable<IndexedControl> controls, Coordinate parcel)
    {
        ArgumentNullException.ThrowIfNull(controls);
        var rejected = new List<string>();
        var suggestions = new List<ControlGroupSuggestion>();

        // Each family is judged on its own: a suggested group never mixes two types of control.
        foreach (var byFamily in controls.GroupBy(c => c.Class.Family, StringComparer.OrdinalIgnoreCase))
        {
            // Ranking by distance before taking nine caps the search at 84 groups of three per
            // family, however many stations the family holds.
            var nearest = byFamily.OrderBy(c => Distance(c.Position, parcel)).Take(CandidatesPerFamily).ToList();
            // The count is of the whole family, not of the nine nearest; with fewer than three no
            // group can form, so the family is reported rather than silently skipped.
            if (byFamily.Count() < 3)
            {
                rejected.Add($"{byFamily.Key}: only {byFamily.Count()} control(s) in the database; three are needed.");
                continue;
            }

            ControlGroupSuggestion? best = null;
            var nearlyLinear = 0;
            var tooClose = 0;
            for (var a = 0; a < nearest.Count; a++)
            for (var b = a + 1; b < nearest.Count; b++)
            for (var c = b + 1; c < nearest.Count; c++)
            {
                var group = new[] { nearest[a], nearest[b], nearest[c] };
                // Spacing is checked before judging so a pair of coincident stations never reaches
                // the angle calculation, where a zero-length side would divide by zero.
                if (Distance(group[0].Position, group[1].Position) < MinimumSpacingMetres
                    || Distance(group[0].Position, group[2].Position) < MinimumSpacingMetres
                    || Distance(group[1].Position, group[2].Position) < MinimumSpacingMetres)
                {
                    tooClose++;
                    continue;
                }

                var suggestion = Judge(byFamily.Key, group, parcel);
                if (suggestion.MinimumAngleDegrees < MinimumAcceptableAngle)
                {
                    nearlyLinear++;
                    continue;
                }

                // Lower score is better; on a tie the group found first in nearest-first order is
                // kept.
                if (best is null || suggestion.Score < best.Score)
                {
                    best = suggestion;
                }
            }

            if (best is null)
            {
                rejected.Add($"{byFamily.Key}: no suitable group of three among the {nearest.Count} nearest ({nearlyLinear} nearly in a straight line, {tooClose} too close together).");
            }
            else
            {
                suggestions.Add(best);
            }
        }

        // Families are ranked by their best score, so Best is the lowest-scoring group across all
        // families.
        return new ControlRecommendation([.. suggestions.OrderBy(s => s.Score)], rejected);
    }

    private static ControlGroupSuggestion Judge(string family, IndexedControl[] group, Coordinate parcel)
    {
        var sorted = group.OrderBy(c => Distance(c.Position, parcel)).ToArray();
        var distances = sorted.Select(c => Distance(c.Position, parcel)).ToArray();
        var mean = distances.Average();
        var angle = MinimumAngle(sorted[0].Position, sorted[1].Position, sorted[2].Position);
        var outside = DistanceOutsideTriangle(parcel, sorted[0].Position, sorted[1].Position, sorted[2].Position);

        // Nearest first, but a group that does not surround the parcel or has a weak corner is worse than it looks.
        var weakness = Math.Clamp(1 - angle / 60, 0.0, 1.0);
        // Worked example: mean 100 m, weakest corner 30 degrees (weakness 0.5), parcel 10 m
        // outside gives 100 * 1.25 + 20 = 145.
        var score = mean * (1 + 0.5 * weakness) + 2 * outside;
        var consecutive = ConsecutiveSeries(sorted);
        if (consecutive)
        {
            // A consecutive series earns a five percent bonus on the mean, enough to break near
            // ties but not to outweigh geometry.
            score -= mean * 0.05;
        }

        var position = outside <= 0 ? "the parcel lies inside the triangle they form" : $"the parcel lies {outside:N0} m outside the triangle they form";
        var series = consecutive ? " Consecutive identifiers in the same station series." : string.Empty;
        // Invariant culture keeps the separators in N0 and F0 the same on every machine.
        var explanation = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{family}: {string.Join(", ", sorted.Select(c => c.Name))}. Mean distance {mean:N0} m; {position}; weakest corner of the triangle {angle:F0} degrees.{series}");
        return new ControlGroupSuggestion(family, sorted, distances, mean, angle, outside <= 0, outside, score, explanation);
    }

    /// <summary>True only when all three normalised names share one station series and their suffixes run consecutively.</summary>
    private static bool ConsecutiveSeries(IndexedControl[] group)
    {
        string? series = null;
        var suffixes = new int[group.Length];
        for (var i = 0; i < group.Length; i++)
        {
            var match = StationSeries().Match(group[i].Class.NormalizedName);
            if (!match.Success || !int.TryParse(match.Groups["suffix"].ValueSpan, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out suffixes[i]))
            {
                return false;
            }

            // Leading zeros are dropped from the series number so "07" and "7" count as the same
            // series; the suffix parse ignores them anyway.
            var name = match.Groups["prefix"].Value + "/" + match.Groups["series"].Value.TrimStart('0') + "/" + match.Groups["order"].Value;
            series ??= name;
            if (!string.Equals(series, name, StringComparison.Ordinal))
            {
                return false;
            }
        }

        Array.Sort(suffixes);
        // Exactly three suffixes are assumed; a repeated suffix gives a difference of zero and
        // fails the test.
        return suffixes[1] - suffixes[0] == 1 && suffixes[2] - suffixes[1] == 1;
    }

    /// <summary>
    /// Matches only upper-case letters, then digits, a separator, digits and an optional P, S or T
    /// order letter; any other shape is never a series.
    /// </summary>
    [GeneratedRegex(@"\A(?<prefix>[A-Z]+)[/._-]?(?<series>[0-9]+)[/._-](?<suffix>[0-9]+)(?<order>[PST]?)\z", RegexOptions.CultureInvariant)]
    private static partial Regex StationSeries();

    private static double Distance(Coordinate a, Coordinate b)
        => Math.Sqrt(Math.Pow(b.Easting - a.Easting, 2) + Math.Pow(b.Northing - a.Northing, 2));

    /// <summary>Smallest interior angle (degrees) of the triangle a-b-c.</summary>
    private static double MinimumAngle(Coordinate a, Coordinate b, Coordinate c)
    {
        static double Angle(Coordinate at, Coordinate p, Coordinate q)
        {
            var ux = p.Easting - at.Easting; var uy = p.Northing - at.Northing;
            var vx = q.Easting - at.Easting; var vy = q.Northing - at.Northing;
            var cos = (ux * vx + uy * vy) / (Math.Sqrt(ux * ux + uy * uy) * Math.Sqrt(vx * vx + vy * vy));
            // The clamp keeps rounding error from pushing the cosine just past plus or minus one,
            // which would make Acos return NaN.
            return Math.Acos(Math.Clamp(cos, -1.0, 1.0)) * 180 / Math.PI;
        }

        return Math.Min(Angle(a, b, c), Math.Min(Angle(b, a, c), Angle(c, a, b)));
    }

    /// <summary>Zero when the point lies inside (or on) the triangle, otherwise the shortest distance to it.</summary>
    private static double DistanceOutsideTriangle(Coordinate p, Coordinate a, Coordinate b, Coordinate c)
    {
        double Side(Coordinate p1, Coordinate p2, Coordinate p3)
            => (p1.Easting - p3.Easting) * (p2.Northing - p3.Northing) - (p2.Easting - p3.Easting) * (p1.Northing - p3.Northing);

        var d1 = Side(p, a, b);
        var d2 = Side(p, b, c);
        var d3 = Side(p, c, a);
        var hasNegative = d1 < 0 || d2 < 0 || d3 < 0;
        var hasPositive = d1 > 0 || d2 > 0 || d3 > 0;
        // Signs that all agree, or zeros, mean the point is inside or on an edge; mixed signs mean
        // it is outside.
        if (!(hasNegative && hasPositive))
        {
            return 0;
        }

        return Math.Min(Segment(p, a, b), Math.Min(Segment(p, b, c), Segment(p, c, a)));
    }

    private static double Segment(Coordinate p, Coordinate a, Coordinate b)
    {
        var dx = b.Easting - a.Easting;
        var dy = b.Northing - a.Northing;
        // t is the projection clamped to the segment, so the nearest point is an end point when
        // the foot of the perpendicular falls beyond it.
        var t = Math.Clamp(((p.Easting - a.Easting) * dx + (p.Northing - a.Northing) * dy) / (dx * dx + dy * dy), 0.0, 1.0);
        return Distance(p, new Coordinate(a.Easting + t * dx, a.Northing + t * dy));
    }
}
