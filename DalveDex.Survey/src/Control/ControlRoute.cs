using System.Globalization;
using System.Linq;
using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// A route between control stations: from the entry control through the
/// inbound pegs to the entry point, and from the exit point through the
/// outbound pegs to the exit control.
/// </summary>
public sealed record ControlRoute
{
    /// <summary>The station every measurement on the loop started from.</summary>
    public RouteStation? EntryControl { get; init; }

    /// <summary>The pegs as set on the way in, in order.</summary>
    public IReadOnlyList<RoutePeg> Inbound { get; init; } = [];

    /// <summary>The point the routing station was located at, reached through <see cref="Inbound"/>.</summary>
    public RouteStation? EntryPoint { get; init; }

    /// <summary>The point the routing-out station was located at, departing through <see cref="Outbound"/>.</summary>
    public RouteStation? ExitPoint { get; init; }

    /// <summary>The pegs set between the exit point and the exit control, in the order walked.</summary>
    public IReadOnlyList<RoutePeg> Outbound { get; init; } = [];

    /// <summary>The control reached at the end of <see cref="Outbound"/>.</summary>
    public RouteStation? ExitControl { get; init; }

    /// <summary>The state of the route; every edit marks it as manually edited.</summary>
    public RouteState State { get; init; } = RouteState.None;

    /// <summary>The prefix suggested for pegs that are still unnamed.</summary>
    public string PegPrefix { get; init; } = "NL";

    /// <summary>The lowest number the suggested pegs count up from.</summary>
    public int PegStart { get; init; } = 1;

    /// <summary>
    /// Whether the pegs on the two legs are named independently, rather than a
    /// peg at the same place on both legs sharing one name.
    /// </summary>
    public bool SeparateReturnPegNames { get; init; }

    /// <summary>
    /// The line from <see cref="EntryPoint"/> to <see cref="ExitPoint"/>.
    /// Absent where either is missing or both carry the same name.
    /// </summary>
    public (RouteStation Entry, RouteStation Exit)? Cal
    {
        get
        {
            // Equal names mean the routing in and out were taken at one station, so there is no
            // line to check against.
            if (EntryPoint is not { } entry || ExitPoint is not { } exit || entry.Name == exit.Name)
                return null;

            return (entry, exit);
        }
    }

    /// <summary>
    /// The loop itself: the inbound path followed by the outbound path. Empty
    /// where any of the four stations is missing.
    /// </summary>
    public IReadOnlyList<Coordinate> Loop
    {
        get
        {
            // Without all four stations the loop is not closed, and an empty list is returned
            // instead of a partial path.
            if (EntryControl is null || EntryPoint is null || ExitPoint is null || ExitControl is null)
                return [];

            var points = new List<Coordinate>();
            points.AddRange(InboundPath.Select(s => s.Position));
            points.AddRange(OutboundPath.Select(s => s.Position));
            return points;
        }
    }

    /// <summary>Which way round the loop was walked.</summary>
    public TraverseDirection Direction => TraverseLoop.Direction(Loop, 0.001);

    /// <summary>The pegs on one of the two legs.</summary>
    public IReadOnlyList<RoutePeg> Pegs(RouteLeg leg) => leg == RouteLeg.Inbound ? Inbound : Outbound;

    /// <summary>The legs from the entry control to the routing, through the inbound pegs.</summary>
    public IReadOnlyList<RouteStation> InboundPath => Path(EntryControl, Inbound, EntryPoint);

    /// <summary>The legs from the routing-out to the exit control, through the outbound pegs.</summary>
    public IReadOnlyList<RouteStation> OutboundPath => Path(ExitPoint, Outbound, ExitControl);

    static List<RouteStation> Path(
        RouteStation? start, IReadOnlyList<RoutePeg> pegs, RouteStation? end)
    {
        var stations = new List<RouteStation>();
        if (start is not null)
            stations.Add(start);

        // Pegs become stations flagged as pegs, which lets MoveLeg tell them apart from the fixed
        // stations.
        stations.AddRange(pegs.Select(p => new RouteStation(p.Name, p.Position, IsPeg: true)));

        if (end is not null)
            stations.Add(end);

        return stations;
    }

    /// <summary>Returns a copy with the peg at <paramref name="index"/> on <paramref name="leg"/> moved to <paramref name="to"/>.</summary>
    /// <remarks>
    /// The peg is the same physical object whether it appears on the way in or
    /// on the way out, so moving it has to follow it through both lists.
    /// </remarks>
    public ControlRoute MovePeg(RouteLeg leg, int index, Coordinate to)
    {
        // Index is checked against the leg's own list, but the move below is applied by place, not
        // by index.
        var pegs = Pegs(leg).ToList();
        CheckIndex(pegs, index);

        var from = pegs[index].Position;
        // Elevation is dropped so a moved peg is compared and stored in plan only.
        var target = to.WithoutElevation();

        // Every peg within SamePlace of the old position moves, on both legs, so a peg walked past
        // twice stays a single point.
        var inbound = Inbound
            .Select(p => ControlTraverse.SamePlace(p.Position, from) ? p with { Position = target } : p)
            .ToList();

        var outbound = Outbound
            .Select(p => ControlTraverse.SamePlace(p.Position, from) ? p with { Position = target } : p)
            .ToList();

        return this with { Inbound = inbound, Outbound = outbound, State = RouteState.ManuallyEdited };
    }

    /// <summary>
    /// Returns a copy with a new peg on <paramref name="leg"/>, put midway
    /// between the peg at <paramref name="index"/> and its neighbour, under a
    /// new name.
    /// </summary>
    /// <param name="index">
    /// The peg it goes beside; ignored for a leg that has no peg on it.
    /// </param>
    public ControlRoute InsertPeg(RouteLeg leg, int index, bool after)
    {
        var pegs = Pegs(leg).ToList();
        var path = leg == RouteLeg.Inbound ? InboundPath : OutboundPath;

        // Path indexes run one ahead of peg indexes when the leg starts at a station. With an
        // entry control present, peg 0 is path[1].
        var shift = (leg == RouteLeg.Inbound ? EntryControl : ExitPoint) is null ? 0 : 1;

        // With no pegs, the only leg runs from the first to the last station on the path, and the
        // new peg goes at its midpoint.
        if (pegs.Count == 0)
        {
            if (path.Count < 2)
                throw new InvalidOperationException("There is no leg to put a peg on.");

            pegs.Add(new RoutePeg(NewName(), Midpoint(path[0].Position, path[^1].Position)));
            // NewName gives a prefix-and-digits name, which Renumber treats as suggested and
            // renumbers into route order.
            return With(leg, pegs).Renumber();
        }

        CheckIndex(pegs, index);

        // The new peg goes midway between this peg and its neighbour on the path.
        var pathIndex = index + shift;
        var neighbour = after ? pathIndex + 1 : pathIndex - 1;
        var endA = path[pathIndex].Position;
        // Past either end of the path, the neighbour falls back to the peg itself, and the new peg
        // then sits on the same spot.
        var endB = neighbour >= 0 && neighbour < path.Count
            ? path[neighbour].Position
            : endA;

        // Inserting before takes the peg's own index and pushes it one along. Inserting after
        // takes the next slot.
        pegs.Insert(after ? index + 1 : index, new RoutePeg(NewName(), Midpoint(endA, endB)));

        return With(leg, pegs).Renumber();
    }

    /// <summary>Returns a copy with the peg at <paramref name="index"/> on <paramref name="leg"/> removed.</summary>
    public ControlRoute DeletePeg(RouteLeg leg, int index)
    {
        var pegs = Pegs(leg).ToList();
        CheckIndex(pegs, index);
        pegs.RemoveAt(index);

        return With(leg, pegs).Renumber();
    }

    /// <summary>
    /// Returns a copy with the peg at <paramref name="index"/> on
    /// <paramref name="leg"/> renamed. Unless <see cref="SeparateReturnPegNames"/>
    /// is set, every peg at the same place on either leg takes the name.
    /// </summary>
    public ControlRoute RenamePeg(RouteLeg leg, int index, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var pegs = Pegs(leg).ToList();
        CheckIndex(pegs, index);

        var trimmed = name.Trim();
        var position = pegs[index].Position;

        // A name already held by another peg or by one of the stations is refused.
        var taken = SeparateReturnPegNames
            ? pegs.Where((_, i) => i != index).Concat(Pegs(leg == RouteLeg.Inbound ? RouteLeg.Outbound : RouteLeg.Inbound))
            : AllPegs().Where(p => !ControlTraverse.SamePlace(p.Position, position));

        // Station names are refused on both paths, matched without regard to case, as Renumber
        // keeps them.
        if (taken.Any(p => string.Equals(p.Name, trimmed, StringComparison.OrdinalIgnoreCase))
            || new RouteStation?[] { EntryControl, EntryPoint, ExitPoint, ExitControl }.OfType<RouteStation>()
                .Any(s => string.Equals(s.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException($"{trimmed} is already a station on this route.", nameof(name));
        }

        if (SeparateReturnPegNames)
        {
            // Only this peg is renamed.
            pegs[index] = pegs[index] with { Name = trimmed };
            return With(leg, pegs);
        }

        var inbound = Inbound
            .Select(p => ControlTraverse.SamePlace(p.Position, position) ? p with { Name = trimmed } : p)
            .ToList();

        var outbound = Outbound
            .Select(p => ControlTraverse.SamePlace(p.Position, position) ? p with { Name = trimmed } : p)
            .ToList();

        return this with { Inbound = inbound, Outbound = outbound, State = RouteState.ManuallyEdited };
    }

    /// <summary>
    /// Returns a copy with the peg at <paramref name="index"/> on
    /// <paramref name="leg"/> swapped with the peg one place along or, with a
    /// negative <paramref name="step"/>, back. Nothing moves where that would
    /// carry it past either end of the leg.
    /// </summary>
    public ControlRoute ReorderPeg(RouteLeg leg, int index, int step)
    {
        var pegs = Pegs(leg).ToList();
        CheckIndex(pegs, index);

        // Only the sign of step counts, so a step of 5 still moves one place, and a step of 0
        // swaps the peg with itself.
        var target = index + Math.Sign(step);
        if (target < 0 || target >= pegs.Count)
            return this;

        (pegs[index], pegs[target]) = (pegs[target], pegs[index]);

        return With(leg, pegs).Renumber();
    }

    /// <summary>
    /// Returns a copy with a new peg set on <paramref name="leg"/> at
    /// <paramref name="at"/>, splitting the leg that starts at
    /// <paramref name="legIndex"/> on that path.
    /// </summary>
    public ControlRoute SplitLeg(RouteLeg leg, int legIndex, Coordinate at)
    {
        var path = leg == RouteLeg.Inbound ? InboundPath : OutboundPath;
        // Leg i runs from path[i] to path[i + 1], so the last usable legIndex is Count - 2.
        if (legIndex < 0 || legIndex + 1 >= path.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(legIndex), legIndex,
                "There is no leg at that position.");
        }

        var pegs = Pegs(leg).ToList();
        var shift = (leg == RouteLeg.Inbound ? EntryControl : ExitPoint) is null ? 0 : 1;
        // The peg lands between path[legIndex] and path[legIndex + 1]. With shift 1 and legIndex
        // 0, that is peg slot 0. The clamp keeps a leg ending at the closing station inside the
        // list.
        pegs.Insert(Math.Clamp(legIndex + 1 - shift, 0, pegs.Count),
            new RoutePeg(NewName(), at.WithoutElevation()));

        return With(leg, pegs).Renumber();
    }

    /// <summary>
    /// Returns a copy with both ends of a leg nudged by
    /// <paramref name="dEasting"/>/<paramref name="dNorthing"/>. Only pegs
    /// move; a station at either end of the leg stays where it is.
    /// </summary>
    public ControlRoute MoveLeg(RouteLeg leg, int legIndex, double dEasting, double dNorthing)
    {
        var path = leg == RouteLeg.Inbound ? InboundPath : OutboundPath;
        if (legIndex < 0 || legIndex + 1 >= path.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(legIndex), legIndex,
                "There is no leg at that position.");
        }

        var shift = (leg == RouteLeg.Inbound ? EntryControl : ExitPoint) is null ? 0 : 1;

        ControlRoute route = this;
        // Both ends of the leg are visited. A station end, or an index outside the pegs, is
        // skipped, so a leg between two stations returns the route unchanged.
        foreach (var end in new[] { legIndex, legIndex + 1 })
        {
            var at = end - shift;
            if (!path[end].IsPeg || at < 0 || at >= Pegs(leg).Count)
                continue;

            // Positions are read from this route, not from the updated copy. Each MovePeg call
            // drags every peg sharing that place on both legs.
            var peg = Pegs(leg)[at].Position;
            route = route.MovePeg(leg, at,
                new Coordinate(peg.Easting + dEasting, peg.Northing + dNorthing, null));
        }

        return route;
    }

    /// <summary>
    /// Returns a copy renumbered in route order, with each peg carrying the
    /// same name wherever the line passes over the same place twice. A peg that
    /// still carries the suggested prefix on its own number was never named at
    /// all and takes one. A name a person chose is never taken away.
    /// </summary>
    public ControlRoute Renumber()
    {
        // A blank prefix falls back to the same default used by NewName.
        var prefix = string.IsNullOrWhiteSpace(PegPrefix) ? "NL" : PegPrefix.Trim();
        // Only chosen names and station names are reserved. Suggested names are free to be handed
        // out again in the new order.
        var kept = new HashSet<string>(
            Inbound.Concat(Outbound).Select(p => p.Name)
                .Where(n => !Suggested(n))
                .Concat(new RouteStation?[] { EntryControl, ExitControl, EntryPoint, ExitPoint }
                    .OfType<RouteStation>().Select(s => s.Name)),
            StringComparer.OrdinalIgnoreCase);

        // Counting starts at PegStart, never below zero. A reserved name is stepped over, so with
        // NL3 chosen the suggestions run NL1, NL2, NL4.
        var next = Math.Max(0, PegStart);

        string NextName()
        {
            string name;
            do
            {
                name = prefix + next.ToString(CultureInfo.InvariantCulture);
                next++;
            }
            while (kept.Contains(name));

            return name;
        }

        // A name counts as suggested only as the prefix followed by at least one ASCII digit. For
        // NL, "NL12" qualifies, while "NL" and "NL12a" do not.
        bool Suggested(string name) =>
            name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && name.Length > prefix.Length
            && name[prefix.Length..].All(char.IsAsciiDigit);

        // Inbound is numbered first, so outbound numbers carry on from where inbound stopped.
        if (SeparateReturnPegNames)
        {
            // The way back is counted on from where the way in stopped. A peg
            // that has been named something of its own always keeps it.
            return this with
            {
                Inbound = [.. Inbound.Select(p => Suggested(p.Name) ? p with { Name = NextName() } : p)],
                Outbound = [.. Outbound.Select(p => Suggested(p.Name) ? p with { Name = NextName() } : p)],
            };
        }

        // A place guarded by a peg somebody named on either leg is the same peg
        // seen again on the way around, and keeps the name it was given from
        // whichever direction the route is read.
        var assigned = new List<(Coordinate At, string Name)>();
        var inbound = Inbound.Select(peg =>
        {
            // A chosen name on any peg at this place, on either leg, wins over numbering.
            var name = AllPegs()
                .FirstOrDefault(p => ControlTraverse.SamePlace(p.Position, peg.Position) && !Suggested(p.Name))
                ?.Name;

            if (name is not null)
            {
                assigned.Add((peg.Position, name));
                return peg with { Name = name };
            }

            // A place already numbered earlier in this pass reuses that number, so a spot seen
            // twice gets one name.
            var reused = assigned
                .FirstOrDefault(a => ControlTraverse.SamePlace(a.At, peg.Position))
                .Name;

            var echoed = reused ?? NextName();
            if (reused is null)
                assigned.Add((peg.Position, echoed));

            return peg with { Name = echoed };
        }).ToList();

        // The outbound pass shares assigned with inbound, so a place met on the way in keeps its
        // number on the way out.
        var outbound = Outbound.Select(peg =>
        {
            var name = AllPegs()
                .FirstOrDefault(p => ControlTraverse.SamePlace(p.Position, peg.Position) && !Suggested(p.Name))
                ?.Name;

            if (name is not null)
            {
                assigned.Add((peg.Position, name));
                return peg with { Name = name };
            }

            var reused = assigned
                .FirstOrDefault(a => ControlTraverse.SamePlace(a.At, peg.Position))
                .Name;

            var echoed = reused ?? NextName();
            if (reused is null)
                assigned.Add((peg.Position, echoed));

            return peg with { Name = echoed };
        }).ToList();

        return this with { Inbound = inbound, Outbound = outbound };
    }

    /// <summary>Returns the loop walked in the other direction, with the pegs renumbered to suit.</summary>
    /// <remarks>
    /// The controls and the routings swap ends, and each leg's pegs are taken
    /// in reverse order as the other leg.
    /// </remarks>
    public ControlRoute Reverse()
    {
        // All assignments read the original fields, so the swaps do not overwrite each other.
        var route = this with
        {
            EntryControl = ExitControl,
            EntryPoint = ExitPoint,
            Inbound = [.. Outbound.Reverse()],
            ExitPoint = EntryPoint,
            Outbound = [.. Inbound.Reverse()],
            ExitControl = EntryControl,
            State = RouteState.ManuallyEdited,
        };

        // Renumber runs after the swap so suggested numbers follow the new walking order.
        return route.Renumber();
    }

    /// <summary>
    /// Checks each leg against the hand-held length limit and the calibration
    /// line, and reports unsound legs, legs crossing each other and pegs set on
    /// top of a station.
    /// </summary>
    public RouteReport Validate(double limitMetres = TraverseRouteGenerator.MaximumLegMetres)
    {
        var legs = new List<RouteLegCheck>();
        var sound = true;
        var network = new List<(Coordinate A, Coordinate B)>();

        var cal = Cal;
        foreach (var path in new[] { InboundPath, OutboundPath })
        {
            for (var i = 0; i + 1 < path.Count; i++)
            {
                var a = path[i];
                var b = path[i + 1];

                // A leg with a non-finite end, or with two ends at the same place, marks the
                // report unsound. It is left out of both the checks and the crossing network.
                if (!Finite(a.Position) || !Finite(b.Position) || ControlTraverse.SamePlace(a.Position, b.Position))
                {
                    sound = false;
                    continue;
                }

                var (bearing, distance) = SurveyMath.Inverse(a.Position, b.Position);

                // A leg that crosses the line between the two routing stations is flagged.
                var crosses = cal is (var calEntry, var calExit)
                    && Crosses(a.Position, b.Position, calEntry.Position, calExit.Position);

                legs.Add(new RouteLegCheck(
                    a,
                    b,
                    bearing,
                    distance,
                    UnderLimit: distance.Metres < limitMetres,
                    CrossesCal: crosses));

                // Network order follows the legs added, with inbound before outbound, and skipped
                // legs leave no gap.
                network.Add((a.Position, b.Position));
            }
        }

        // Two legs of the route that are not neighbours crossing in plan.
        bool HasSelfIntersection()
        {
            // j starts at i + 2 so adjacent legs, which always share an end, are not compared.
            for (var i = 0; i < network.Count; i++)
                for (var j = i + 2; j < network.Count; j++)
                    if (Crosses(network[i].A, network[i].B, network[j].A, network[j].B))
                        return true;

            return false;
        }

        // A peg within a metre of a station is flagged.
        var fixedStations = new[] { EntryControl, EntryPoint, ExitPoint, ExitControl }.OfType<RouteStation>().ToList();
        var onStation = Inbound.Concat(Outbound).Any(peg =>
            fixedStations.Any(s => SurveyMath.HorizontalDistance(peg.Position, s.Position).Metres < 1));

        return new RouteReport(legs, sound, HasSelfIntersection(), onStation, limitMetres)
        {
            Direction = Direction,
        };
    }

    ControlRoute With(RouteLeg leg, List<RoutePeg> pegs) =>
        leg == RouteLeg.Inbound
            ? this with { Inbound = pegs, State = RouteState.ManuallyEdited }
            : this with { Outbound = pegs, State = RouteState.ManuallyEdited };

    IEnumerable<string> Names() => Inbound.Concat(Outbound).Select(p => p.Name)
        .Concat(new RouteStation?[] { EntryControl, EntryPoint, ExitPoint, ExitControl }
            .OfType<RouteStation>().Select(s => s.Name));

    IEnumerable<RoutePeg> AllPegs() => Inbound.Concat(Outbound);

    string NewName()
    {
        // Comparison ignores case, matching how RenamePeg and Renumber treat names.
        var taken = new HashSet<string>(Names(), StringComparer.OrdinalIgnoreCase);
        var prefix = string.IsNullOrWhiteSpace(PegPrefix) ? "NL" : PegPrefix.Trim();

        // Counting starts at 1 regardless of PegStart, and the result only has to be unique until
        // Renumber runs.
        for (var next = 1; ; next++)
        {
            var name = prefix + next.ToString(CultureInfo.InvariantCulture);
            if (!taken.Contains(name))
                return name;
        }
    }

    static void CheckIndex(List<RoutePeg> pegs, int index)
    {
        if (index < 0 || index >= pegs.Count)
            throw new ArgumentOutOfRangeException(nameof(index), index, "There is no peg at that position.");
    }

    static Coordinate Midpoint(Coordinate a, Coordinate b) =>
        new((a.Easting + b.Easting) / 2, (a.Northing + b.Northing) / 2, null);

    static bool Finite(Coordinate c) => double.IsFinite(c.Easting) && double.IsFinite(c.Northing);

    /// <summary>Whether two segments cross, ignoring ones that only share an end.</summary>
    static bool Crosses(Coordinate p1, Coordinate p2, Coordinate q1, Coordinate q2)
    {
        // The sign gives the side of line o→a on which b lies: positive on the left, negative on
        // the right, zero when collinear.
        static double Cross(Coordinate o, Coordinate a, Coordinate b) =>
            (a.Easting - o.Easting) * (b.Northing - o.Northing)
            - (a.Northing - o.Northing) * (b.Easting - o.Easting);

        var d1 = Cross(q1, q2, p1);
        var d2 = Cross(q1, q2, p2);
        var d3 = Cross(p1, p2, q1);
        var d4 = Cross(p1, p2, q2);

        // Both pairs must lie strictly on opposite sides. Touching at an end, or lying collinear,
        // does not count as a crossing.
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0))
            && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }
}
