using System.Linq;
using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

// From the strip's known point and exit there are, in principle, infinitely many legal routes to
// the parcel: any switchbacks, any wiggles inside the width. This reduces them to a handful worth
// offering — fewest legs first, kept legal and short rather than invented without limit — and ranks
// them: the fewest pegs, then the shortest total, the least bending and the most even legs.
public static class TraverseRouteGenerator
{
    public const double MaximumLegMetres = 400.0;
    public const double MinimumLegMetres = 1.0;
    public const int MaximumPegs = 100;
    public const int MaximumCandidates = 24;
    public const double MinimumLegShare = 0.25;

    // The sharpest change of direction a route may take at any peg.
    public const double MaximumDeflectionDegrees = 110.0;

    // The fewest legs that keep every leg shorter than the maximum.
    public static int FewestLegs(double length, double maximumLeg = MaximumLegMetres) =>
        (int)System.Math.Floor(length / maximumLeg) + 1;

    public static IReadOnlyList<ProposedRoute> Candidates(Coordinate start, Coordinate end, IReadOnlyList<Coordinate> parcel,
        double maximumLeg = MaximumLegMetres)
    {
        ArgumentNullException.ThrowIfNull(parcel);
        var dx = end.Easting - start.Easting;
        var dy = end.Northing - start.Northing;
        var length = double.Hypot(dx, dy);
        var fewest = FewestLegs(length, maximumLeg);
        // Chords under a metre, or needing more than the peg limit, give no routes at all; the
        // length check also keeps the division below away from zero.
        if (length < MinimumLegMetres || fewest - 1 > MaximumPegs) return Array.Empty<ProposedRoute>();
        // Unit left-hand normal of the chord; a positive profile value pushes a peg to the left
        // looking from start to end.
        var (px, py) = (-dy / length, dx / length);

        // Each family is a normalised shape offset sideways along the chord; the route is the
        // chord punctuated with the pegs, each push scaled to the chord's length and the
        // profile's amplitude, and the same for every leg count.
        var shapes = new List<(string Label, Func<double, int, double> Profile)>
        {
            ("Direct", (_, _) => 0.0),
        };
        foreach (var amplitude in (double[])[0.06, 0.12, 0.2, 0.28])
        {
            shapes.Add(($"Curved {amplitude * 100:0}% left", (t, _) => amplitude * System.Math.Sin(System.Math.PI * t)));
            shapes.Add(($"Curved {amplitude * 100:0}% right", (t, _) => -amplitude * System.Math.Sin(System.Math.PI * t)));
        }
        foreach (var amplitude in (double[])[0.10, 0.18])
        {
            shapes.Add(($"Offset {amplitude * 100:0}% left",
                (t, _) => amplitude * System.Math.Min(1, System.Math.Min(3 * t, 3 * (1 - t)))));
            shapes.Add(($"Offset {amplitude * 100:0}% right",
                (t, _) => -amplitude * System.Math.Min(1, System.Math.Min(3 * t, 3 * (1 - t)))));
        }
        foreach (var amplitude in (double[])[0.06, 0.10])
        {
            shapes.Add(($"Zig-zag {amplitude * 100:0}%",
                (t, i) => (i % 2 == 0 ? amplitude : -amplitude) * System.Math.Sin(System.Math.PI * t)));
        }
        foreach (var amplitude in (double[])[0.08, 0.14])
        {
            shapes.Add(($"Stepped {amplitude * 100:0}% left",
                (t, _) => amplitude * (t < 0.33 ? 0.0 : t < 0.66 ? 1.0 : 0.0) * System.Math.Sin(System.Math.PI * t) * 1.4));
            shapes.Add(($"Stepped {amplitude * 100:0}% right",
                (t, _) => -amplitude * (t < 0.33 ? 0.0 : t < 0.66 ? 1.0 : 0.0) * System.Math.Sin(System.Math.PI * t) * 1.4));
            shapes.Add(($"Dog-leg {amplitude * 100:0}% left",
                (t, _) => amplitude * 2 * (t < 0.5 ? t : 1 - t)));
            shapes.Add(($"Dog-leg {amplitude * 100:0}% right",
                (t, _) => -amplitude * 2 * (t < 0.5 ? t : 1 - t)));
        }
        foreach (var amplitude in (double[])[0.15, 0.25])
        {
            shapes.Add(($"Early bend {amplitude * 100:0}% left",
                (t, _) => amplitude * System.Math.Sin(System.Math.PI * System.Math.Pow(t, 0.6))));
            shapes.Add(($"Early bend {amplitude * 100:0}% right",
                (t, _) => -amplitude * System.Math.Sin(System.Math.PI * System.Math.Pow(t, 0.6))));
            shapes.Add(($"Late approach {amplitude * 100:0}% left",
                (t, _) => amplitude * System.Math.Sin(System.Math.PI * System.Math.Pow(t, 1.6))));
            shapes.Add(($"Late approach {amplitude * 100:0}% right",
                (t, _) => -amplitude * System.Math.Sin(System.Math.PI * System.Math.Pow(t, 1.6))));
        }

        var results = new List<(double Score, ProposedRoute Route)>();

        // Up to two legs beyond the fewest are tried, so a 900 m chord with a 400 m limit tries
        // three, four and five legs.
        for (var legCount = fewest; legCount <= fewest + 2 && legCount - 1 <= MaximumPegs; legCount++)
        foreach (var (label, profile) in shapes)
        {
            if (legCount < 2 && label != "Direct") continue;   // one leg admits of no wiggle
            foreach (var (spread, share) in (ReadOnlySpan<(string, double)>)
                     [("even", 1.0), ("longer first", 0.85), ("longer last", 1.15)])
            {
                if (legCount < 2 && share != 1.0) continue;
                var pegs = new List<Coordinate>();
                for (var index = 1; index < legCount; index++)
                {
                    // The exponent moves pegs along the chord: with 4 legs and share 0.85 the
                    // first peg sits at 0.25^0.85 ≈ 0.31 rather than 0.25, lengthening the first
                    // leg.
                    var fraction = System.Math.Pow((double)index / legCount, share);
                    // Profile values are fractions of the chord, so 0.12 on a 500 m chord pushes a
                    // peg 60 m sideways.
                    var push = profile(fraction, index) * length;
                    pegs.Add(new Coordinate(
                        start.Easting + dx * fraction + px * push,
                        start.Northing + dy * fraction + py * push));
                }
                var route = (List<Coordinate>)[start, .. pegs, end];
                if (!IsValid(route, parcel, maximumLeg)) continue;
                if (Score(route) is not { } score) continue;
                var count = pegs.Count == 1 ? "1 peg" : $"{pegs.Count} pegs";
                var spreading = pegs.Count > 1 && share != 1.0 ? ", " + spread : string.Empty;
                results.Add((score, new ProposedRoute(pegs, label + ", " + count + spreading)));
            }
        }

        // Routes with the same peg count whose pegs all lie within this distance of a
        // better-scored one are dropped, e.g. 40 m on a 500 m chord, never less than 25 m.
        var apart = System.Math.Max(25.0, length * 0.08);
        var kept = new List<ProposedRoute>();
        foreach (var (_, route) in results.OrderBy(static result => result.Score))
        {
            // Ordering by score first means the survivor of each near-duplicate group is always
            // its best-scored member.
            if (kept.All(k => k.Stations.Count != route.Stations.Count || k.Stations.Zip(route.Stations)
                    .Max(p => SurveyMath.HorizontalDistance(p.First, p.Second).Metres) > apart) &&
                !kept.Any(k => Same(k.Stations, route.Stations.ToList())))
            {
                kept.Add(route);
                if (kept.Count == MaximumCandidates) break;
            }
        }
        return kept;
    }

    // Lower is better; null means the shape is disqualified — a leg far shorter than the longest,
    // a sharp kink, or legs that cross each other.
    public static double? Score(IReadOnlyList<Coordinate> route)
    {
        ArgumentNullException.ThrowIfNull(route);
        var lengths = new List<double>();
        for (var i = 0; i + 1 < route.Count; i++)
            lengths.Add(SurveyMath.HorizontalDistance(route[i], route[i + 1]).Metres);
        // A route with no legs, or with a leg under a quarter of the longest, is disqualified.
        if (lengths.Count == 0 || lengths.Min() < lengths.Max() * MinimumLegShare) return null;
        var bend = 0.0;
        for (var i = 1; i + 1 < route.Count; i++)
        {
            var incoming = System.Math.Atan2(route[i].Northing - route[i - 1].Northing,
                route[i].Easting - route[i - 1].Easting);
            var outgoing = System.Math.Atan2(route[i + 1].Northing - route[i].Northing,
                route[i + 1].Easting - route[i].Easting);
            // IEEERemainder wraps the turn into −π..π so a heading passing through ±180° still
            // gives the small angle actually turned.
            var change = System.Math.Abs(System.Math.IEEERemainder(outgoing - incoming, System.Math.Tau));
            if (change * 180.0 / System.Math.PI > MaximumDeflectionDegrees) return null;
            bend += System.Math.Max(0, change - 20.0 * System.Math.PI / 180.0);   // bends under twenty degrees cost nothing
        }
        // Adjacent legs share a peg and are skipped; only legs at least two apart are tested.
        for (var i = 0; i + 1 < route.Count; i++)
        for (var j = i + 2; j + 1 < route.Count; j++)
            if (Crosses(route[i], route[i + 1], route[j], route[j + 1])) return null;
        // Each peg costs 1000, far above typical length or bend terms, so fewer pegs wins almost
        // regardless of the rest; the last term is 0 when every leg is equal.
        return 1000.0 * (route.Count - 2) + lengths.Sum() + 120.0 * bend +
               150.0 * (lengths.Max() / lengths.Min() - 1);
    }

    // A strictly interior crossing only: legs that merely touch or run collinear do not count.
    static bool Crosses(Coordinate p1, Coordinate p2, Coordinate q1, Coordinate q2)
    {
        static double Cross(Coordinate o, Coordinate a, Coordinate b) =>
            (a.Easting - o.Easting) * (b.Northing - o.Northing) - (a.Northing - o.Northing) * (b.Easting - o.Easting);
        var (d1, d2) = (Cross(q1, q2, p1), Cross(q1, q2, p2));
        var (d3, d4) = (Cross(p1, p2, q1), Cross(p1, p2, q2));
        // Strict sign tests make touching endpoints and collinear overlap count as no crossing.
        return (d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0);
    }

    public static bool IsValid(IReadOnlyList<Coordinate> route, IReadOnlyList<Coordinate> parcel,
        double maximumLeg = MaximumLegMetres)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(parcel);
        for (var i = 0; i + 1 < route.Count; i++)
        {
            var leg = SurveyMath.HorizontalDistance(route[i], route[i + 1]).Metres;
            if (leg < MinimumLegMetres || leg >= maximumLeg) return false;
            // Parcels of fewer than three vertices enclose no area and are not tested; the final
            // leg is flagged because it ends on the boundary.
            if (parcel.Count >= 3 && EntersParcel(route[i], route[i + 1], parcel, i + 2 == route.Count)) return false;
        }
        return true;
    }

    // The outbound leg, from the fixed exit down to a station on the boundary — the inbound traverse
    // turned about, so every shape scored for the inbound leg is available here unchanged.
    public static IReadOnlyList<ProposedRoute> OutboundCandidates(Coordinate exitPoint, Coordinate station,
        IReadOnlyList<Coordinate> parcel, double maximumLeg = MaximumLegMetres) =>
        [
            .. Candidates(station, exitPoint, parcel, maximumLeg)
                .Select(r => new ProposedRoute([.. r.Stations.AsEnumerable().Reverse()], r.Description)),
        ];

    // Could a leg drawn between these two fixed points pass through the parcel?
    static bool EntersParcel(Coordinate a, Coordinate b, IReadOnlyList<Coordinate> ring, bool lastLeg)
    {
        // The leg is tested only at 63 interior sample points, so a corner of the parcel narrower
        // than the spacing between samples can pass undetected.
        const int samples = 64;
        for (var i = 1; i < samples; i++)
        {
            var t = (double)i / samples;
            // The last 2% of the final leg is skipped so its own boundary endpoint is not taken as
            // entering the parcel.
            if (lastLeg && t > 0.98) break;   // its own end is the station on the boundary
            var p = new Coordinate(a.Easting + (b.Easting - a.Easting) * t,
                a.Northing + (b.Northing - a.Northing) * t);
            if (Inside(ring, p)) return true;
        }
        return false;
    }

    static bool Inside(IReadOnlyList<Coordinate> ring, Coordinate p)
    {
        var inside = false;
        // Even–odd ray cast: each ring edge straddling the point's northing and lying east of it
        // flips the result; the straddle test also rules out division by a zero northing
        // difference.
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            if (ring[i].Northing > p.Northing != ring[j].Northing > p.Northing &&
                p.Easting < (ring[j].Easting - ring[i].Easting) * (p.Northing - ring[i].Northing) /
                    (ring[j].Northing - ring[i].Northing) + ring[i].Easting)
                inside = !inside;
        return inside;
    }

    /// <summary>
    /// Stations within 0.01 m on both axes count as the same point.
    /// </summary>
    static bool Same(IReadOnlyList<Coordinate> a, List<Coordinate> b) =>
        a.Count == b.Count && a.Zip(b).All(p =>
            System.Math.Abs(p.First.Easting - p.Second.Easting) < 0.01 &&
            System.Math.Abs(p.First.Northing - p.Second.Northing) < 0.01);
}
