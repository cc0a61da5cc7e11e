/*
 * Checks the measurement value types: planar coordinates, distances, areas and bounding boxes.
 * Distances and areas reject negative or non-finite values with ArgumentOutOfRangeException.
 * Coordinates instead report such values through IsValid. Tolerances, containment and box edges
 * all include their boundary values.
 */
using DalveDex.Geometry;

namespace DalveDex.Tests.Geometry;

public class MeasureTests
{
    [Fact]
    public void Coincidence_is_an_inclusive_planar_tolerance()
    {
        var a = new Coordinate(100, 200, 5);
        // Offsetting by 3 east and 4 north puts b exactly 5 from a in plan; the 895 change in
        // elevation is ignored.
        var b = a.Offset(3, 4) with { Elevation = 900 };

        Assert.True(a.IsCoincidentWith(b, 5));
        Assert.False(a.IsCoincidentWith(b, 4.999));
        Assert.Throws<ArgumentOutOfRangeException>(() => a.IsCoincidentWith(b, -1));
        Assert.False(new Coordinate(1, double.NaN).IsValid);
        Assert.False(new Coordinate(1, 2, double.PositiveInfinity).IsValid);
        // The text form shows easting and northing to three decimals, with no elevation.
        Assert.Equal("E 100.000, N 200.000", a.WithoutElevation().ToString());
    }

    [Fact]
    public void Distances_are_finite_and_never_negative()
    {
        var d = Distance.FromMetres(1250);

        Assert.Equal(1.25, d.Kilometres);
        Assert.Equal(2500, (d + d).Metres);
        Assert.Equal(625, (d * 0.5).Metres);
        Assert.Throws<ArgumentOutOfRangeException>(() => Distance.FromMetres(-0.001));
        Assert.Throws<ArgumentOutOfRangeException>(() => Distance.FromMetres(double.NaN));
        // Scaling by a negative factor is refused, just like a negative distance.
        Assert.Throws<ArgumentOutOfRangeException>(() => d * -1);
        Assert.True(Distance.Zero < d);
    }

    [Fact]
    public void Areas_convert_between_square_metres_hectares_and_acres()
    {
        Assert.Equal(25_000, Area.FromHectares(2.5).SquareMetres);
        // One international acre is 4046.8564224 m².
        Assert.Equal(1, Area.FromSquareMetres(4046.8564224).Acres, 12);
        Assert.Throws<ArgumentOutOfRangeException>(() => Area.FromSquareMetres(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => Area.FromHectares(double.PositiveInfinity));
        Assert.True(Area.FromHectares(1) > Area.FromSquareMetres(9_999));
    }

    [Fact]
    public void Envelopes_enclose_their_points_with_inclusive_edges()
    {
        // The corners may be given in either order; the box sorts them into minima and maxima.
        var box = BoundingBox.FromCorners(new Coordinate(10, 50), new Coordinate(0, 20));

        Assert.Equal((0, 20, 10, 50), (box.MinEasting, box.MinNorthing, box.MaxEasting, box.MaxNorthing));
        Assert.True(box.Contains(new Coordinate(10, 20)));
        Assert.False(box.Contains(new Coordinate(10.001, 20)));
        // Expand(1) moves every edge out by 1, to eastings -1..11 and northings 19..51, which
        // takes in (10.5, 19.5).
        Assert.True(box.Expand(1).Contains(new Coordinate(10.5, 19.5)));
        Assert.Throws<ArgumentOutOfRangeException>(() => box.Expand(-1));
        Assert.Equal(new Coordinate(5, 35), box.Centre);

        var all = BoundingBox.FromCoordinates([new(3, 4), new(-1, 9), new(2, -2)]);
        Assert.Equal((-1, -2, 3, 9), (all.MinEasting, all.MinNorthing, all.MaxEasting, all.MaxNorthing));
        // A union with a box that already lies inside leaves the box unchanged.
        Assert.Equal(all, all.Union(BoundingBox.FromCorners(new(0, 0), new(1, 1))));
        // A single point gives a box with zero width and height.
        Assert.True(BoundingBox.FromCoordinates([new(4, 4)]).IsDegenerate);
        Assert.Throws<ArgumentException>(() => BoundingBox.FromCoordinates([]));
    }
}
