using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>A note about one leg: what it is and what was observed to make it.</summary>
/// <remarks>
/// The designation is the three-way one — see <see cref="LegDesignation"/>.
/// </remarks>
public sealed record LegNote(LegDesignation Designation, string Label, string Observation = "")
{
    /// <summary>The fieldbook observations. <c>cal</c> is not one of them — see <see cref="Cal"/>.</summary>
    public static IReadOnlyList<string> Observations { get; } = ["", "I.B", "P.O", "W/F"];

    /// <summary>Closing a loop: geometry, not a measurement anyone took.</summary>
    public static LegNote Calculated { get; } = new(LegDesignation.Calculated, string.Empty);

    /// <summary>
    /// The legacy <c>cal</c> label (<see cref="LegDesignation.Calculated"/>). It is a
    /// spelling of the designation, not an observation in its own right, which is why it
    /// is not in <see cref="Observations"/>.
    /// </summary>
    public static LegNote Cal { get; } = new(LegDesignation.Calculated, "cal");

    /// <summary>
    /// Build one from what is stored, trimming the label and observation.
    /// </summary>
    /// <remarks>
    /// A stored label of <c>cal</c>, in any case, is dropped; the designation is left as it
    /// was stored, or at its default when it does not parse.
    /// </remarks>
    public static LegNote FromStored(string designation, string label, string? observation = null)
    {
        string trimmed = label?.Trim() ?? string.Empty;
        return new LegNote(
            Enum.TryParse(designation, out LegDesignation parsed) ? parsed : LegDesignation.Calculated,
            string.Equals(trimmed, "cal", StringComparison.OrdinalIgnoreCase) ? string.Empty : trimmed,
            observation?.Trim() ?? string.Empty);
    }
}

/// <summary>
/// One leg between two consecutive stations — what the screen places those stations
/// from, and what adopting one into the region carries.
/// </summary>
/// <remarks>
/// Carrying the note with the leg attaches it to the edge in hand instead of making every
/// consumer look it up again.
/// </remarks>
public sealed record TraverseLeg(string FromId, string ToId, Coordinate From, Coordinate To,
    Bearing Bearing, Distance Distance, LegNote Note);

/// <summary>
/// Reading a stored traverse back as the legs it connects.
/// </summary>
/// <remarks>
/// The bearing and distance joining two stations are found by inverting the pair.
/// </remarks>
public static class ControlTraverse
{
    /// <summary>The legs of a traverse, from one station to the next.</summary>
    /// <param name="notes">
    /// The leg notes, keyed by <see cref="Key"/>. Optional; legs without one arrive as
    /// <see cref="LegNote.Calculated"/>.
    /// </param>
    public static IReadOnlyList<TraverseLeg> Legs(ControlNetwork network, IReadOnlyList<string> order,
        IReadOnlyDictionary<string, LegNote>? notes = null)
    {
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(order);
        // network.Find may return null for an id it does not know, and OfType drops those nulls,
        // so order and stations can differ in length.
        List<ControlPoint> stations = order.Select(network.Find).OfType<ControlPoint>().ToList();
        List<TraverseLeg> legs = [];
        // Pairs are taken from the resolved stations, so an unknown id drops out and its
        // neighbours are joined directly; fewer than two resolved stations gives no legs.
        for (int i = 0; i + 1 < stations.Count; i++)
        {
            legs.Add(Leg(stations[i].Id, stations[i].Position, stations[i + 1].Id, stations[i + 1].Position,
                NoteFor(notes, stations[i].Id, stations[i + 1].Id)));
        }
        return legs;
    }

    /// <summary>The note key for a leg. Directed — <i>AB</i> and <i>BA</i> are different ones.</summary>
    public static string Key(string fromId, string toId) => fromId + "→" + toId;

    /// <summary>
    /// The order to traverse a set of stations in: the shortest chain through them,
    /// turned so that it ends at the station nearest the parcel.
    /// </summary>
    public static IReadOnlyList<ControlPoint> OpenChain(IReadOnlyList<ControlPoint> stations,
        IReadOnlyList<SurveyPoint> parcel)
    {
        static double Length(IReadOnlyList<ControlPoint> path)
        {
            double total = 0;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                total += SurveyMath.HorizontalDistance(path[i].Position, path[i + 1].Position).Metres;
            }
            return total;
        }

        ArgumentNullException.ThrowIfNull(stations);
        ArgumentNullException.ThrowIfNull(parcel);
        if (stations.Count < 3)
        {
            // One leg is the same whichever way it is read — but the parcel still
            // decides which of its two ends is the start.
            return Oriented(stations.ToList(), parcel);
        }
        if (stations.Count <= 8)
        {
            // No start is known, so the search is over every chain that could be one:
            // every order. It has to be the best chain, not the first one noticed.
            // The factorial is the bound: 40,320 orders at eight stations, and nine
            // times that at nine. Eight is where the search stops being free.
            List<ControlPoint> best = stations.ToList();
            double shortest = double.MaxValue;
            // Every chain turns up twice, once in each direction; Oriented picks the direction
            // afterwards, so only the shape matters here.
            foreach (List<ControlPoint> candidate in Permutations(stations.ToList()))
            {
                double length = Length(candidate);
                // The 1e-9 margin keeps the earlier of two chains equal in length, so
                // floating-point noise cannot swap between a chain and its reverse, which always
                // has the same length.
                if (length < shortest - 1e-9)
                {
                    shortest = length;
                    best = candidate;
                }
            }
            return Oriented(best, parcel);
        }
        // Past that, nearest neighbour from the first station.
        List<ControlPoint> chain = [stations[0]];
        List<ControlPoint> remaining = stations.Skip(1).ToList();
        while (remaining.Count > 0)
        {
            // MinBy returns the first of equal distances, so ties go to the earlier station in the
            // caller's list.
            ControlPoint next = remaining.MinBy(
                p => SurveyMath.HorizontalDistance(chain[^1].Position, p.Position).Metres);
            chain.Add(next);
            // Remove takes the first element equal to next; the record's value equality would make
            // two identical stations count as one match, but only one is removed per pass.
            remaining.Remove(next);
        }
        return Oriented(chain, parcel);
    }

    private static List<ControlPoint> Oriented(List<ControlPoint> chain, IReadOnlyList<SurveyPoint> parcel)
    {
        // The reversal happens only when the start is strictly nearer the parcel, so on a tie the
        // chain keeps its direction; an empty parcel leaves it as found.
        if (chain.Count >= 2 && parcel.Count > 0 &&
            DistanceToParcel(chain[0].Position, parcel) < DistanceToParcel(chain[^1].Position, parcel))
        {
            chain.Reverse();
        }
        return chain;
    }

    private static IEnumerable<List<ControlPoint>> Permutations(List<ControlPoint> items)
    {
        // The empty list still yields one, empty, permutation, so the caller's loop always runs at
        // least once.
        if (items.Count <= 1)
        {
            yield return items.ToList();
            yield break;
        }
        for (int i = 0; i < items.Count; i++)
        {
            List<ControlPoint> rest = items.ToList();
            rest.RemoveAt(i);
            foreach (List<ControlPoint> tail in Permutations(rest))
            {
                // Each call copies the list it is given, so no permutation already yielded is
                // changed by later ones.
                yield return [items[i], .. tail];
            }
        }
    }

    /// <summary>One leg, inverted.</summary>
    public static TraverseLeg Leg(string fromId, Coordinate from, string toId, Coordinate to,
        LegNote? note = null)
    {
        (Bearing bearing, Distance dist) = SurveyMath.Inverse(from, to);
        return new TraverseLeg(fromId, toId, from, to, bearing, dist, note ?? LegNote.Calculated);
    }

    /// <summary>
    /// The nearest of a set of stations to a parcel, as its identifier and its distance —
    /// or <c>null</c> if there are no stations or nothing to measure to.
    /// </summary>
    public static (string StationId, Distance Distance)? NearestToParcel(ControlNetwork network,
        IEnumerable<string> stationIds, IReadOnlyList<SurveyPoint> parcel)
    {
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(stationIds);
        ArgumentNullException.ThrowIfNull(parcel);
        if (parcel.Count == 0)
        {
            return null;
        }
        (string StationId, Distance Distance)? best = null;
        foreach (ControlPoint station in stationIds.Select(network.Find).OfType<ControlPoint>())
        {
            double metres = DistanceToParcel(station.Position, parcel);
            // The comparison is strict, so among stations at equal distance the first in
            // stationIds wins.
            if (best is null || metres < best.Value.Distance.Metres)
            {
                best = (station.Id, Distance.FromMetres(metres));
            }
        }
        return best;
    }

    /// <summary>
    /// The tie leg from a station to a parcel point, or <c>null</c> when there is none to draw
    /// — the station is unknown, or it is the point itself, so the leg has no length and no
    /// bearing.
    /// </summary>
    public static TraverseLeg? Tie(ControlNetwork network, string? entryStationId,
        SurveyPoint parcelPoint, LegNote? note = null)
    {
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(parcelPoint);
        ControlPoint? entry = network.Find(entryStationId);
        // SamePlace is exact equality, so a station a fraction of a millimetre off the point still
        // gets a tie leg, with its inverse bearing.
        return entry is null || SamePlace(entry.Position, parcelPoint.Position)
            ? null
            : Leg(entry.Id, entry.Position, parcelPoint.Id, parcelPoint.Position, note);
    }

    /// <summary>Whether two coordinates are one place — so a zero-length leg is never drawn.</summary>
    public static bool SamePlace(Coordinate a, Coordinate b)
        => a.Easting == b.Easting && a.Northing == b.Northing;

    /// <summary>A note for one leg, looked up in its direction; a leg with none is <see cref="LegNote.Calculated"/>.</summary>
    private static LegNote NoteFor(IReadOnlyDictionary<string, LegNote>? notes, string from, string to)
        => notes is null || !notes.TryGetValue(Key(from, to), out LegNote? note)
            ? LegNote.Calculated
            : note;

    /// <summary>
    /// How far a point is from a parcel: zero when it is inside one of three points or
    /// more, and the distance to the nearest edge when it is not.
    /// </summary>
    /// <remarks>
    /// A single point has no edge to measure to, so the distance is to the point itself.
    /// </remarks>
    private static double DistanceToParcel(Coordinate p, IReadOnlyList<SurveyPoint> parcel)
    {
        // An empty parcel never reaches here: every caller checks parcel.Count first.
        if (parcel.Count == 1)
        {
            return SurveyMath.HorizontalDistance(p, parcel[0].Position).Metres;
        }
        List<Coordinate> ring = parcel.Select(x => x.Position).ToList();
        // A point inside an area is on it, so that is the nearer parcel however close it
        // comes to the edge. With three points or more the ring closes, so there is one
        // more edge, back to the first.
        if (ring.Count >= 3 && Inside(ring, p))
        {
            return 0;
        }
        double best = double.PositiveInfinity;
        // A polygon's edges close on themselves; a line of two points does not.
        int edges = ring.Count >= 3 ? ring.Count : ring.Count - 1;
        for (int i = 0; i < edges; i++)
        {
            // The modulo wraps the last edge back to the first point only when the ring closes; on
            // an open line i + 1 never reaches ring.Count.
            best = Math.Min(best, PointToSegment(p, ring[i], ring[(i + 1) % ring.Count]));
        }
        return best;
    }

    private static double PointToSegment(Coordinate p, Coordinate a, Coordinate b)
    {
        double dx = b.Easting - a.Easting;
        double dy = b.Northing - a.Northing;
        double span = dx * dx + dy * dy;
        // t is the projection of p onto the line through a and b, as a fraction of a→b, clamped so
        // the nearest point stays on the segment; a zero-length segment measures to a.
        double t = span > 0
            ? Math.Clamp(((p.Easting - a.Easting) * dx + (p.Northing - a.Northing) * dy) / span, 0, 1)
            : 0;
        return double.Hypot(p.Easting - (a.Easting + t * dx), p.Northing - (a.Northing + t * dy));
    }

    /// <summary>
    /// Whether a point is within a ring — the crossing count, which needs no geometry
    /// library.
    /// </summary>
    private static bool Inside(List<Coordinate> ring, Coordinate p)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            // The strict greater-than makes a vertex at exactly p's northing count on one side
            // only, so an edge is never counted twice at a shared vertex. The same test guarantees
            // the two northings differ, so the division below is never by zero.
            if ((ring[i].Northing > p.Northing) != (ring[j].Northing > p.Northing) &&
                p.Easting < (ring[j].Easting - ring[i].Easting) * (p.Northing - ring[i].Northing)
                    / (ring[j].Northing - ring[i].Northing) + ring[i].Easting)
            {
                inside = !inside;
            }
        }
        return inside;
    }
}

/// <summary>
/// The geometry of a closed traverse: whether it is traversed clockwise or
/// anticlockwise, in this horizontal frame.
/// </summary>
public static class TraverseLoop
{
    /// <summary>
    /// The signed area, by the shoelace rule: positive anticlockwise in a frame
    /// read as easting right, northing up.
    /// </summary>
    /// <remarks>
    /// The summands are differences off the first station before multiplying, so that
    /// large plan coordinates do not swamp the products and lose the digits that matter.
    /// </remarks>
    public static double SignedArea(IReadOnlyList<Coordinate> stations)
    {
        ArgumentNullException.ThrowIfNull(stations);
        // Fewer than three stations enclose nothing, so the area is zero and Direction reports
        // Undetermined.
        if (stations.Count < 3)
        {
            return 0;
        }
        Coordinate first = stations[0];
        double sum = 0;
        for (int i = 0; i < stations.Count; i++)
        {
            Coordinate a = stations[i];
            // The modulo adds the closing edge from the last station back to the first, so the
            // loop need not repeat its first station.
            Coordinate b = stations[(i + 1) % stations.Count];
            // Subtracting first is exact in the terms that involve the first station itself, which
            // come out zero; for example a unit square shifted to easting 500000 sums to 2 here,
            // giving an area of 1, as it does at the origin.
            sum += (a.Easting - first.Easting) * (b.Northing - first.Northing)
                 - (b.Easting - first.Easting) * (a.Northing - first.Northing);
        }
        return sum / 2;
    }

    /// <summary>The orientation of the traverse the stations describe, in this frame.</summary>
    /// <remarks>
    /// <paramref name="minimumArea"/> is what counts as zero. Stations keyed in in the
    /// order walked are rarely <i>exactly</i> collinear, and a sliver of a fraction of a
    /// square unit has a sign and nothing else worth reporting.
    /// </remarks>
    public static TraverseDirection Direction(IReadOnlyList<Coordinate> stations, double minimumArea = 1e-3)
    {
        double area = SignedArea(stations);
        // A negative area is clockwise because the frame is easting right, northing up; a caller's
        // frame with northing down would flip that.
        return Math.Abs(area) <= minimumArea ? TraverseDirection.Undetermined
            : area < 0 ? TraverseDirection.Clockwise
            : TraverseDirection.Anticlockwise;
    }
}
