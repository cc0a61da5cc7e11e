/*
 * Tests for SurveyMath: the inverse and forward problems between coordinates, the area, perimeter
 * and winding of rings, and the legs of a sample boundary.
 */
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Tests.Survey;

public class SurveyMathTests
{
    [Fact]
    public void Inverse_and_forward_undo_each_other()
    {
        var from = new Coordinate(1000, 2000);
        var to = new Coordinate(1030, 1960);

        // dE 30 and dN -40 give 50 m, and measuring clockwise from north gives about 143.13°.
        var (bearing, distance) = SurveyMath.Inverse(from, to);
        var back = SurveyMath.Forward(from, bearing, distance);

        Assert.Equal(50, distance.Metres, 9);
        Assert.Equal(143.1301, bearing.Degrees, 3);
        Assert.Equal(to.Easting, back.Easting, 6);
        Assert.Equal(to.Northing, back.Northing, 6);
        // Coincident points have no bearing, so Inverse throws.
        Assert.Throws<ArgumentException>(() => SurveyMath.Inverse(from, from));
    }

    [Fact]
    public void A_ring_closed_by_repeating_its_first_point_counts_each_corner_once()
    {
        // The last point repeats the first; the square still gives 100 sq m and 40 m, so the
        // closing duplicate is not counted twice.
        Coordinate[] ring = [new(0, 0), new(0, 10), new(10, 10), new(10, 0), new(0, 0)];

        Assert.Equal(100, SurveyMath.PolygonArea(ring).SquareMetres, 9);
        Assert.Equal(40, SurveyMath.Perimeter(ring).Metres, 9);
        // Going north, then east, then south traces the ring clockwise.
        Assert.True(SurveyMath.IsClockwise(ring));
        Assert.False(SurveyMath.IsClockwise([.. ring.Reverse()]));
        // Once the repeat is dropped, only two distinct corners remain, and PolygonArea throws.
        Assert.Throws<ArgumentException>(() => SurveyMath.PolygonArea([new(0, 0), new(1, 1), new(0, 0)]));
    }

    [Fact]
    public void A_boundary_gives_one_leg_per_corner_including_the_closing_leg()
    {
        // The last leg closes the figure from P4 back to P1.
        var legs = SampleSurvey.Boundary().Legs();

        Assert.Equal(4, legs.Count);
        Assert.Equal("P4", legs[^1].From.Id);
        Assert.Equal("P1", legs[^1].To.Id);
        Assert.Equal(SurveyMath.HorizontalDistance(legs[0].From.Position, legs[0].To.Position), legs[0].Distance);
    }
}
