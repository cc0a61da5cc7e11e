/*
 * Tests for ControlNetwork and ControlTieSuggester. Stations are added by id, linked to each other
 * and tied to survey points, then drawn as geometry, removed along with whatever depends on them,
 * and proposed as ties by proximity. Ids match without regard to case, as "b", "a" and "p1" show
 * below.
 */
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Tests.Survey;

public class ControlNetworkTests
{
    /// <summary>
    /// Adds one ControlPoint per tuple, in the order given; a repeated id would make Add throw, as
    /// the second test shows.
    /// </summary>
    private static ControlNetwork Network(params (string Id, double E, double N)[] stations)
    {
        var network = new ControlNetwork();
        foreach (var (id, e, n) in stations)
        {
            network.Add(ControlPoint.Create(id, new Coordinate(e, n)));
        }
        return network;
    }

    [Fact]
    public void Links_and_ties_are_drawn_with_their_bearing_and_distance_but_coincident_ends_are_skipped()
    {
        // C shares A's position, so the A–C link is accepted but has zero length, and LinkGeometry
        // drops it, leaving only A–B.
        var network = Network(("A", 0, 0), ("B", 0, 100), ("C", 0, 0));
        Assert.True(network.AddLink(new ControlLink("A", "B")));
        Assert.True(network.AddLink(new ControlLink("A", "C")));
        Assert.True(network.AddTie(new ControlTie("b", "P1")));
        Assert.True(network.AddTie(new ControlTie("A", "P2")));

        var links = network.LinkGeometry();
        // P2 sits on A, so the A–P2 tie is skipped; P1 at (30,140) from B at (0,100) is dE 30, dN
        // 40, giving 50 m.
        var ties = network.TieGeometry([new SurveyPoint("p1", new Coordinate(30, 140)), new SurveyPoint("P2", new Coordinate(0, 0))]);

        var link = Assert.Single(links);
        Assert.Equal(("A", "B", 0.0, 100.0), (link.FromId, link.ToId, link.Bearing.Degrees, link.Distance.Metres));
        var tie = Assert.Single(ties);
        // FromId comes back as the stored station id "B", while ToId keeps the survey point's own
        // spelling "p1".
        Assert.Equal(("B", "p1", 50.0), (tie.FromId, tie.ToId, tie.Distance.Metres));
    }

    [Fact]
    public void The_network_refuses_bad_links_and_removing_a_station_takes_its_links_and_ties()
    {
        var network = Network(("A", 0, 0), ("B", 0, 100), ("C", 50, 50));
        // "a" differs from the existing "A" only by case, so Add throws.
        Assert.Throws<ArgumentException>(() => network.Add(ControlPoint.Create("a", new Coordinate(1, 1))));
        Assert.True(network.AddLink(new ControlLink("A", "B")));
        Assert.True(network.AddLink(new ControlLink("B", "C")));
        // Names the same pair as A–B, reversed and in lowercase, and is refused.
        Assert.False(network.AddLink(new ControlLink("b", "a")));
        // Both ends resolve to A, and Z is not a station, so both are refused.
        Assert.False(network.AddLink(new ControlLink("A", "a")));
        Assert.False(network.AddLink(new ControlLink("A", "Z")));
        Assert.False(network.AddTie(new ControlTie("Z", "P1")));
        network.AddTie(new ControlTie("A", "P1"));

        // Remove returns the links and ties that went with the station; B–C stays because it does
        // not touch A.
        var (links, ties) = network.Remove("a");

        Assert.Equal([new ControlLink("A", "B")], links);
        Assert.Single(ties);
        Assert.Equal([new ControlLink("B", "C")], network.Links);
        Assert.Empty(network.Ties);
    }

    [Fact]
    public void Ties_are_suggested_to_the_nearest_untied_survey_point_within_reach()
    {
        var network = Network(("A", 0, 0), ("B", 1000, 0), ("C", 2000, 0));
        network.AddTie(new ControlTie("C", "P4"));
        SurveyPoint[] points =
        [
            new("P1", new Coordinate(0, 0)),
            new("P2", new Coordinate(3, 4)),
            new("P3", new Coordinate(1000, 20)),
            new("P4", new Coordinate(2000, 1)),
        ];

        // With a 10 m reach, P1 at zero distance is passed over, P3 lies 20 m from B and is out of
        // reach, and P4 is already tied, so only P2 at 5 m from A is offered.
        var suggestions = ControlTieSuggester.Suggest(network, points, Distance.FromMetres(10));

        var only = Assert.Single(suggestions);
        Assert.Equal(new ControlTie("A", "P2", "Suggested from proximity"), only.Tie);
        Assert.Equal(5, only.Distance.Metres, 9);
        // With no reach given, one more suggestion comes back than the 10 m reach allows.
        Assert.Equal(2, ControlTieSuggester.Suggest(network, points).Count);
    }
}
