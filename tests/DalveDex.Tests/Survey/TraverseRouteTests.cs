/*
 * Tests for traverse planning between control stations and a parcel. TraverseRouteGenerator
 * proposes peg positions under a leg-length limit while keeping legs out of the parcel;
 * ControlRoute holds a loop from an entry control through parcel points to an exit control and can
 * be validated, reversed and edited; ControlTraverse reads stored legs with their notes;
 * TraverseArc bows a curve over a chord. A 400 m leg limit recurs in the asserts.
 */
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Tests.Survey;

public class TraverseRouteTests
{
    /// <summary>
    /// A 40 m square spanning E -20 to 20 and N 900 to 940.
    /// </summary>
    private static readonly Coordinate[] Parcel = [new(-20, 900), new(-20, 940), new(20, 940), new(20, 900)];

    /// <summary>
    /// The loop runs XT1 (0,0), NL1 (0,300), P1 (0,600), P2 (100,600), the outbound peg, then XT2
    /// (100,0); the tests move only the outbound peg.
    /// </summary>
    private static ControlRoute Loop(Coordinate outboundPeg) => new()
    {
        EntryControl = new RouteStation("XT1", new Coordinate(0, 0)),
        Inbound = [new RoutePeg("NL1", new Coordinate(0, 300))],
        EntryPoint = new RouteStation("P1", new Coordinate(0, 600)),
        ExitPoint = new RouteStation("P2", new Coordinate(100, 600)),
        Outbound = [new RoutePeg("NL2", outboundPeg)],
        ExitControl = new RouteStation("XT2", new Coordinate(100, 0)),
    };

    [Fact]
    public void Routes_between_known_stations_are_offered_fewest_pegs_first_and_all_legal()
    {
        var start = new Coordinate(0, 0);
        var end = new Coordinate(0, 900);

        // The start and end are 900 m apart, so three legs are needed and two pegs fall at N 300
        // and 600; the end point lies on the parcel's south edge.
        var routes = TraverseRouteGenerator.Candidates(start, end, Parcel);
        var outbound = TraverseRouteGenerator.OutboundCandidates(end, start, Parcel);

        Assert.Equal("Direct, 2 pegs", routes[0].Description);
        Assert.Equal([new Coordinate(0, 300), new Coordinate(0, 600)], routes[0].Stations);
        Assert.All(routes, r => Assert.True(TraverseRouteGenerator.IsValid([start, .. r.Stations, end], Parcel)));
        Assert.InRange(routes.Count, 2, TraverseRouteGenerator.MaximumCandidates);
        // The outbound route from end to start offers the same pegs in reverse order.
        Assert.Equal(routes[0].Stations.Reverse(), outbound[0].Stations);
    }

    [Fact]
    public void A_leg_must_be_shorter_than_the_limit_and_keep_out_of_the_parcel()
    {
        // Legs must be strictly under the limit: 800 m in two legs is 400 each, which fails, while
        // 799 m gives 399.5 each.
        Assert.Equal(3, TraverseRouteGenerator.FewestLegs(800));
        Assert.Equal(2, TraverseRouteGenerator.FewestLegs(799));
        Assert.True(TraverseRouteGenerator.IsValid([new(0, 0), new(0, 399.9)], Parcel));
        Assert.False(TraverseRouteGenerator.IsValid([new(0, 0), new(0, 400)], Parcel));
        // The leg from N 880 to N 960 at E 0 passes straight through the parcel.
        Assert.False(TraverseRouteGenerator.IsValid([new(0, 880), new(0, 960), new(100, 960)], Parcel));
        Assert.Empty(TraverseRouteGenerator.Candidates(new(0, 0), new(0, 0.5), Parcel));
        // A route containing a 10 m leg gets no score.
        Assert.Null(TraverseRouteGenerator.Score([new(0, 0), new(0, 300), new(0, 310)]));
    }

    [Fact]
    public void A_clockwise_loop_with_short_legs_validates()
    {
        var route = Loop(new Coordinate(100, 300));

        var report = route.Validate();

        Assert.Equal(RouteState.None, route.State);
        Assert.Equal(TraverseDirection.Clockwise, report.Direction);
        // Only the four peg legs are reported; the P1 to P2 stretch is not among them.
        Assert.Equal(4, report.Legs.Count);
        Assert.True(report.IsValid, string.Join("\n", report.Lines));
        // Describe shows the bearing in degrees and minutes and the distance to two decimals,
        // checked against the limit passed in.
        Assert.Equal("XT1 → NL1  0° 00'  300.00 m  ✓ under 400 m", report.Legs[0].Describe(400));
    }

    [Fact]
    public void Long_legs_a_crossed_cal_and_an_anticlockwise_walk_each_fail_the_route()
    {
        // With a 250 m limit, each 300 m leg fails.
        var tooLong = Loop(new Coordinate(100, 300)).Validate(250);
        Assert.False(tooLong.IsValid);
        Assert.Contains("✗ XT1 → NL1 = 300.00 m, exceeds 250 m", tooLong.Lines);

        // The NL2 to XT2 leg from (50,650) to (100,0) crosses the P1–P2 line at N 600, and the
        // report flags CrossesCal.
        var crossing = Loop(new Coordinate(50, 650)).Validate();
        Assert.True(crossing.CrossesCal);
        Assert.False(crossing.IsValid);

        // Reversing marks the route as manually edited, and the reversed walk is anticlockwise, so
        // it fails validation.
        var reversed = Loop(new Coordinate(100, 300)).Reverse();
        Assert.Equal(RouteState.ManuallyEdited, reversed.State);
        Assert.Equal(TraverseDirection.Anticlockwise, reversed.Validate().Direction);
        Assert.False(reversed.Validate().IsValid);
    }

    [Fact]
    public void Edits_renumber_suggested_pegs_in_route_order_and_keep_chosen_names()
    {
        var route = Loop(new Coordinate(100, 300)) with
        {
            Outbound = [new RoutePeg("B7", new Coordinate(100, 300)), new RoutePeg("NL9", new Coordinate(100, 150))],
        };

        // The new peg goes midway between NL1 (0,300) and P1 (0,600), at (0,450). Suggested names
        // renumber in route order, so NL9 becomes NL3, while the chosen name B7 is kept.
        var edited = route.InsertPeg(RouteLeg.Inbound, 0, after: true);

        Assert.Equal(["NL1", "NL2"], edited.Inbound.Select(p => p.Name));
        Assert.Equal(new Coordinate(0, 450), edited.Inbound[1].Position);
        Assert.Equal(["B7", "NL3"], edited.Outbound.Select(p => p.Name));
        Assert.Equal(RouteState.ManuallyEdited, edited.State);
        // "xt1" matches control XT1 apart from case, and RenamePeg throws.
        Assert.Throws<ArgumentException>(() => edited.RenamePeg(RouteLeg.Inbound, 0, "xt1"));
    }

    [Fact]
    public void A_stored_traverse_reads_back_as_legs_with_their_notes()
    {
        var network = new ControlNetwork();
        foreach (var (id, e) in new[] { ("A", 0.0), ("B", 100.0), ("C", 200.0), ("D", 300.0) })
        {
            network.Add(ControlPoint.Create(id, new Coordinate(e, 0)));
        }
        var notes = new Dictionary<string, LegNote> { [ControlTraverse.Key("A", "B")] = LegNote.FromStored("Observed", "T1", " 90°00'05\" ") };

        // X is not in the network and is skipped, so A joins B directly.
        var legs = ControlTraverse.Legs(network, ["A", "X", "B", "C"], notes);
        var chain = ControlTraverse.OpenChain([.. network.Points.Reverse()], [new SurveyPoint("P1", new Coordinate(-50, 0))]);

        Assert.Equal([("A", "B"), ("B", "C")], legs.Select(l => (l.FromId, l.ToId)));
        // The stored observation comes back with its surrounding spaces removed.
        Assert.Equal((LegDesignation.Observed, "90°00'05\""), (legs[0].Note.Designation, legs[0].Note.Observation));
        Assert.Equal(LegNote.Calculated, legs[1].Note);
        // "Unspecified" with " CAL " reads back as a Calculated note with empty fields.
        Assert.Equal(new LegNote(LegDesignation.Calculated, "", ""), LegNote.FromStored("Unspecified", " CAL "));
        Assert.Equal(90, legs[0].Bearing.Degrees, 9);
        // OpenChain keeps the order it is given, here the stations reversed.
        Assert.Equal(["D", "C", "B", "A"], chain.Select(c => c.Id));
        // Of C and A, A at (0,0) is nearest, 50 m from P1 at (-50,0).
        var nearest = ControlTraverse.NearestToParcel(network, ["C", "A"], [new SurveyPoint("P1", new Coordinate(-50, 0))]);
        Assert.Equal(("A", 50.0), (nearest?.StationId, nearest?.Distance.Metres));
    }

    [Fact]
    public void A_traverse_arc_bows_out_from_its_chord()
    {
        var arc = TraverseArc.Between(new Coordinate(0, 0), new Coordinate(100, 0))!;

        // The 100 m chord bows out to an apex at (50,14), which PointAt reaches halfway along.
        Assert.Equal(0, SurveyMath.HorizontalDistance(arc.Apex, new Coordinate(50, 14)).Metres, 9);
        Assert.Equal(0, SurveyMath.HorizontalDistance(arc.PointAt(0.5), arc.Apex).Metres, 6);
        Assert.Equal(0, SurveyMath.HorizontalDistance(arc.End, new Coordinate(100, 0)).Metres, 6);
        Assert.Null(TraverseArc.Between(new Coordinate(1, 1), new Coordinate(1, 1)));
        // A zero-length chord, or trims of 60 m at each end of a 100 m chord, gives no arc.
        Assert.Null(TraverseArc.Between(new Coordinate(0, 0), new Coordinate(100, 0), trimFrom: 60, trimTo: 60));
    }
}
