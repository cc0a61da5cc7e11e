namespace DalveDex.Layout;

using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;

/// <summary>
/// The key plan for a density sheet: every survey control point known at one
/// locality, with the known lines the parcel was run along printed between the
/// stations that carried them.
/// </summary>
/// <remarks>
/// Station symbols are declared per sheet on <see cref="KeyPlanSpec" />.
/// Proposed entry and exit routes are named peg by peg, and the parcel's
/// entry and exit points are recorded alongside them.
/// </remarks>
public sealed record KeyPlanContent
{
    public const string KnownSymbol = "Survey control";
    public const string TraverseSymbol = "Traverse station";

    /// <summary>
    /// The scales a key map may be drawn at, largest first.  A general location
    /// key is a small diagram of the surrounding country, so a full metropolitan
    /// plan scale such as <c>1:10000</c> or <c>1:25000</c> is offered alongside
    /// the survey's own detailed scales.  <c>1:25000</c> is placed between
    /// <c>1:20000</c> and <c>1:50000</c> because those two are a whole factor of
    /// two apart.
    /// </summary>
    public static readonly IReadOnlyList<int> CandidateScales = new[]
    {
        500, 1000, 2000, 2500, 5000, 10000, 20000, 25000, 50000, 100000
    };

    public IReadOnlyList<KeyPlanStation> Stations { get; init; } = Array.Empty<KeyPlanStation>();

    public IReadOnlyList<KeyPlanLeg> Legs { get; init; } = Array.Empty<KeyPlanLeg>();

    public IReadOnlyList<KeyPlanPoint> ParcelPoints { get; init; } = Array.Empty<KeyPlanPoint>();

    public IReadOnlyList<KeyPlanPoint> ProposedStations { get; init; } = Array.Empty<KeyPlanPoint>();

    public string? ReferenceStation { get; init; }

    public string TraverseSymbolName { get; init; } = TraverseSymbol;

    /// <summary>
    /// Builds a key plan from the control already validated in memory.
    /// </summary>
    public static KeyPlanContent Create(ControlNetwork network,
        IReadOnlyList<SurveyPoint> parcel, KeyPlanSpec spec)
    {
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(parcel);
        ArgumentNullException.ThrowIfNull(spec);

        // Locality-relative survey display shifts only the station markers.
        // Use a move-only copy so official control coordinates and exact
        // traverse legs remain byte-for-byte unchanged.
        ControlNetwork displayNetwork = network;
        IReadOnlyDictionary<string, double[]> offsets = spec.StationDisplayOffsets;
        if (offsets is not null && offsets.Count > 0)
        {
            var display = new ControlNetwork();
            foreach (ControlPoint point in network.Points)
            {
                // Offsets with fewer than two values are ignored and the station keeps its true
                // position.
                Coordinate position = offsets.TryGetValue(point.Id, out double[] offset)
                    && offset.Length >= 2
                        ? new Coordinate(
                            point.Position.Easting + offset[0],
                            point.Position.Northing + offset[1])
                        : point.Position;
                // Only the marker position changes; all other station fields are copied unchanged
                // by the with expression.
                display.Add(point with { Position = position });
            }
            foreach (ControlLink link in network.Links)
            {
                display.AddLink(link);
            }
            // Copy ties too so the overlay can still draw the connecting line.
            foreach (ControlTie tie in network.Ties)
            {
                display.AddTie(tie);
            }
            displayNetwork = display;
        }

        // Known ids with no matching station are dropped silently, and their order is kept for the
        // chain below.
        List<ControlPoint> known = spec.KnownIds
            .Select(displayNetwork.Find)
            .OfType<ControlPoint>()
            .ToList();

        // Walk the known stations as an open chain when there are at least
        // two of them; otherwise use the order given on the sheet.
        IReadOnlyList<string> route = known.Count < 2
            ? spec.Order
            : ControlTraverse.OpenChain(known, parcel).Select(p => p.Id).ToList();

        // Every control line along the route gets its display labels here,
        // so the map only prints the strings.
        List<KeyPlanLeg> legs = ControlTraverse.Legs(network, route, spec.Notes)
            .Select(l => Format(l, false) with { IsChain = true })
            .ToList();

        // Peg names already in use, so a generated peg never clashes with a
        // control station.
        var parcelPoints = new List<KeyPlanPoint>();
        var proposed = new List<KeyPlanPoint>();
        // Matching ignores case, so a generated NL6000 also counts as clashing with a station
        // named nl6000.
        var taken = new HashSet<string>(
            displayNetwork.Points.Select(p => p.Id), StringComparer.OrdinalIgnoreCase);
        // A negative start number is clamped to zero so generated names never carry a minus sign.
        int next = Math.Max(0, spec.PegStart);
        string NextPegName()
        {
            string candidate;

            // Numbers are skipped until a name not yet in use is found, so with prefix NL and
            // start 6000, an existing NL6000 station makes the first peg NL6001.
            do
            {
                candidate = PegName(spec.PegPrefix, next);
                next++;
            }
            while (!taken.Add(candidate));

            return candidate;
        }

        // Pegs already named at each physical position.
        var physicalPegs = new List<(Coordinate Position, string Name)>();

        // Names one peg on a proposed route: the supplied name when there is
        // one, otherwise the peg already at that position or a fresh name.
        string ProposedPegName(Coordinate position, string? requested)
        {
            if (!string.IsNullOrWhiteSpace(requested))
            {
                string name = requested.Trim();
                // A requested name is recorded even if it is already taken, so it can coincide
                // with a station or another peg; only generated names are kept unique.
                taken.Add(name);
                physicalPegs.Add((position, name));
                return name;
            }

            // With separate return names, a peg revisited on the exit route gets a fresh name
            // instead of reusing the entry route's name, and the position is not recorded for
            // later reuse.
            if (spec.SeparateReturnPegNames)
            {
                return NextPegName();
            }

            // Reuse the name of a peg already at this position.
            string? sameLocation = physicalPegs
                .FirstOrDefault(p => ControlTraverse.SamePlace(p.Position, position))
                .Name;

            if (sameLocation is not null)
            {
                return sameLocation;
            }

            string fallback = NextPegName();
            physicalPegs.Add((position, fallback));
            return fallback;
        }

        void RememberProposed(string id, Coordinate position)
        {
            // A peg is listed once per name and position; the same name at a different place is
            // kept as a separate point.
            if (!proposed.Any(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)
                    && ControlTraverse.SamePlace(p.Position, position)))
            {
                proposed.Add(new KeyPlanPoint(id, position));
            }
        }

        // Where the boundary began.
        SurveyPoint? parcelEntry = parcel.FirstOrDefault(p => p.Id == spec.EntryPoint);

        if (spec.EntryStation is not null && parcelEntry is not null)
        {
            ControlPoint? entry = network.Find(spec.EntryStation);

            if (entry is not null)
            {
                parcelPoints.Add(new KeyPlanPoint(parcelEntry.Id, parcelEntry.Position));
                if (spec.ProposedRoute is { Count: > 0 } entryRoute)
                {
                    // Preserve the entry route as its actual stations.
                    List<(string Id, Coordinate Position)> chain = [(entry.Id, entry.Position)];
                    IReadOnlyList<string>? supplied = spec.ProposedRouteNames;
                    // Supplied names are used only when there is exactly one non-blank name per
                    // peg; a short list or a single blank name falls back to generated names for
                    // the whole route.
                    bool useSupplied = supplied is { Count: var n } && n == entryRoute.Count
                        && supplied.All(name => !string.IsNullOrWhiteSpace(name));

                    for (int i = 0; i < entryRoute.Count; i++)
                    {
                        string id = ProposedPegName(entryRoute[i], useSupplied ? supplied![i] : null);
                        chain.Add((id, entryRoute[i]));
                        RememberProposed(id, entryRoute[i]);
                    }

                    chain.Add((parcelEntry.Id, parcelEntry.Position));

                    for (int i = 0; i + 1 < chain.Count; i++)
                    {
                        // Two stations at the same position would make a
                        // zero-length line.
                        if (ControlTraverse.SamePlace(chain[i].Position, chain[i + 1].Position))
                        {
                            continue;
                        }

                        TraverseLeg leg = ControlTraverse.Leg(
                            chain[i].Id, chain[i].Position,
                            chain[i + 1].Id, chain[i + 1].Position,
                            spec.EntryNote);
                        // Only the last leg, the one arriving at the parcel entry point, is
                        // flagged as the tie; earlier legs join pegs to each other.
                        legs.Add(Format(leg, i + 2 == chain.Count) with { IsProposed = true });
                    }
                }
                else if (ControlTraverse.Tie(network, entry.Id, parcelEntry, spec.EntryNote) is { } tie)
                {
                    legs.Add(Format(tie, true));
                }
            }
        }

        // The boundary's other end.
        SurveyPoint? exit = parcel.FirstOrDefault(p => p.Id == spec.ExitPoint);

        // An exit that is the entry point itself is no separate exit.
        if (exit is not null && parcelEntry is not null && exit.Id == parcelEntry.Id)
        {
            exit = null;
        }

        if (spec.ExitStation is not null && exit is not null)
        {
            ControlPoint? exitStation = network.Find(spec.ExitStation);

            if (exitStation is not null)
            {
                // The exit point is added here only when it differs from the entry point already
                // listed.
                if (parcelPoints.All(p => p.Id != exit.Id))
                {
                    parcelPoints.Add(new KeyPlanPoint(exit.Id, exit.Position));
                }
                if (spec.ProposedExitRoute is { Count: > 0 } exitRoute)
                {
                    List<(string Id, Coordinate Position)> chain = [(exit.Id, exit.Position)];
                    IReadOnlyList<string>? supplied = spec.ProposedExitRouteNames;
                    bool useSupplied = supplied is { Count: var n } && n == exitRoute.Count
                        && supplied.All(name => !string.IsNullOrWhiteSpace(name));

                    for (int i = 0; i < exitRoute.Count; i++)
                    {
                        Coordinate position = exitRoute[i];
                        string id = ProposedPegName(position, useSupplied ? supplied![i] : null);
                        chain.Add((id, position));
                        RememberProposed(id, position);
                    }
                    chain.Add((exitStation.Id, exitStation.Position));

                    for (int i = 0; i + 1 < chain.Count; i++)
                    {
                        // Skip zero-length lines between coinciding stations.
                        if (ControlTraverse.SamePlace(chain[i].Position, chain[i + 1].Position))
                        {
                            continue;
                        }

                        TraverseLeg leg = ControlTraverse.Leg(
                            chain[i].Id, chain[i].Position,
                            chain[i + 1].Id, chain[i + 1].Position,
                            spec.ExitNote);
                        // The exit chain runs from the parcel point outward, so the tie is the
                        // first leg here, the mirror of the entry route.
                        legs.Add(Format(leg, i == 0) with { IsExit = true, IsProposed = true });
                    }
                }
                else if (!ControlTraverse.SamePlace(exit.Position, exitStation.Position))
                {
                    TraverseLeg tie = ControlTraverse.Leg(
                        exit.Id, exit.Position,
                        exitStation.Id, exitStation.Position,
                        spec.ExitNote);
                    legs.Add(Format(tie, true) with { IsExit = true });
                }
            }
        }

        // The exit point is still listed when there is no exit station or the station is not
        // found, so the parcel end always shows.
        if (exit is not null && parcelPoints.All(p => p.Id != exit.Id))
        {
            parcelPoints.Add(new KeyPlanPoint(exit.Id, exit.Position));
        }

        // The re-established boundary between the entry and the exit so the
        // print shows where the re-establishment began and ended on it.
        if (spec.ShowCal && parcelEntry is not null && exit is not null
            && !ControlTraverse.SamePlace(parcelEntry.Position, exit.Position))
        {
            TraverseLeg calLeg = ControlTraverse.Leg(
                parcelEntry.Id, parcelEntry.Position,
                exit.Id, exit.Position,
                LegNote.Cal);
            legs.Add(Format(calLeg, false) with { IsCal = true });
        }

        // Only the stations on the route, the known ones, and the entry and
        // exit stations are drawn.
        HashSet<string> used = new(route);

        foreach (string id in spec.KnownIds)
        {
            used.Add(id);
        }

        if (spec.EntryStation is not null)
        {
            used.Add(spec.EntryStation);
        }

        if (spec.ExitStation is not null)
        {
            used.Add(spec.ExitStation);
        }

        return new KeyPlanContent
        {
            Stations = displayNetwork.Points
                .Where(p => used.Contains(p.Id))
                .Select(p => new KeyPlanStation(
                    p.Id,
                    p.Position,
                    spec.KnownIds.Contains(p.Id),
                    spec.KnownIds.Contains(p.Id) ? spec.Symbols.Item1 : spec.Symbols.Item2))
                .ToList(),
            Legs = legs,
            ParcelPoints = parcelPoints,
            ProposedStations = proposed,
            TraverseSymbolName = spec.Symbols.Item2,
            StationDisplayOffsets = spec.StationDisplayOffsets ?? new Dictionary<string, double[]>()
        };
    }

    /// <summary>
    /// The labels the map draws for one leg: whole degrees, two-digit minutes,
    /// and the distance in metres to two decimals followed by any method note
    /// in brackets.
    /// </summary>
    public static KeyPlanLeg Format(TraverseLeg leg, bool isTie)
    {
        ArgumentNullException.ThrowIfNull(leg);

        (int degrees, int minutes) = PlanSurveyContent.RoundToMinutes(leg.Bearing);
        // A blank note adds nothing, so the distance reads "12.34m" rather than ending in empty
        // brackets.
        string note = string.IsNullOrWhiteSpace(leg.Note.Label)
            ? string.Empty
            : $" ({leg.Note.Label.Trim()})";

        // Invariant culture keeps a decimal point in the distance whatever the machine's locale.
        return new KeyPlanLeg(leg,
            $"{degrees.ToString(System.Globalization.CultureInfo.InvariantCulture)}°",
            $"{minutes.ToString("00", System.Globalization.CultureInfo.InvariantCulture)}'",
            $"{leg.Distance.Metres.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}m{note}",
            isTie)
        {
            Observation = leg.Note.Observation?.Trim() ?? string.Empty
        };
    }

    /// <summary>Default peg name: prefix plus number (<c>NL</c> + <c>6000</c>).</summary>
    public static string PegName(string prefix, int number) =>
        (string.IsNullOrWhiteSpace(prefix) ? "NL" : prefix.Trim())
        + number.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The co-ordinate callouts to print.</summary>
    public IReadOnlyList<string> Callouts { get; init; } = Array.Empty<string>();

    /// <summary>Where the co-ordinates are drawn.</summary>
    public CoordinateTieStyle CalloutStyle { get; init; }

    /// <summary>The scale the key plan is drawn at, or none when not chosen.</summary>
    public PlanScale? Scale { get; init; }

    /// <summary>
    /// The cap height the labels are drawn to, in metres of ground, or none for
    /// the default.
    /// </summary>
    public double? TextHeightMetres { get; init; }
    public KeyPlanDisplay Display { get; init; } = new KeyPlanDisplay();
    public IReadOnlyDictionary<string, double[]> AnnotationOffsets { get; init; } = new Dictionary<string, double[]>();
    public IReadOnlyDictionary<string, double[]> StationDisplayOffsets { get; init; } = new Dictionary<string, double[]>();
    public KeyPlanAnnotationSink Placements { get; init; }
    public string Title { get; init; } = "KEY PLAN";

    /// <summary>
    /// A plan with parcel points or pegs but no stations is still treated as empty.
    /// </summary>
    public bool HasContent => Stations.Count > 0;

    /// <summary>
    /// With nothing to draw, the extent falls back to a single point at the origin rather than
    /// failing on an empty sequence.
    /// </summary>
    public BoundingBox Extent => BoundingBox.FromCoordinates(Stations
        .Select(s => s.Position)
        .Concat(ParcelPoints.Select(p => p.Position))
        .Concat(ProposedStations.Select(p => p.Position))
        .DefaultIfEmpty(new Coordinate(0, 0)));
}
