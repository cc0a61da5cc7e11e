/*
 * Tests for the estate generator. A 120 m × 80 m parcel with a road along its south edge is
 * divided into plots, and the result is checked for plot count, plot area, road frontage and an
 * area balance. The tests also check a WKT round trip through Repartition, how road mode and road
 * kind change what is laid, and inputs that Boundary or Generate must refuse with
 * ArgumentException.
 */
using DalveDex.CAD.Estate;
using DalveDex.Geometry;
using NetTopologySuite.IO;

namespace DalveDex.Tests.CAD;

public class EstateGeneratorTests
{
    private const string Crs = "Minna / Nigeria Mid Belt";
    /// <summary>
    /// The 120 m × 80 m rectangle, 9600 m², that every test here starts from.
    /// </summary>
    private static readonly Coordinate[] Parcel = [new(0, 0), new(120, 0), new(120, 80), new(0, 80)];
    /// <summary>
    /// One road line along the parcel's south edge, running 10 m past each end.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyList<Coordinate>> SouthRoad = [[new(-10, 0), new(130, 0)]];

    [Fact]
    public void A_boundary_is_divided_into_road_fronting_50_by_100_foot_plots_with_every_square_metre_accounted()
    {
        // Default options, so the plot size, road width and road mode all come from EstateOptions'
        // defaults.
        var layouts = EstateGenerator.Generate(EstateGenerator.Boundary(Parcel), Crs, new EstateOptions(), SouthRoad);

        var best = layouts[0];
        // Plots are 15.24 m wide, and 7 × 15.24 = 106.68 m fits the 120 m frontage, while 8 would
        // need 121.92 m.
        Assert.Equal(7, best.Plots.Count);
        // 50 ft × 100 ft in international feet.
        Assert.All(best.Plots, p => Assert.Equal(15.24 * 30.48, p.Area, 6));
        Assert.All(best.Plots, p => Assert.True(p.HasRoadAccess && !p.Irregular));
        // The deducted road is the 120 m frontage at 4.5 m wide, which is 540 m².
        Assert.Equal(120 * 4.5, best.RoadArea, 6);
        // Road, plots and reserved remainder must add back to the 9600 m² parcel to within 0.001
        // m².
        Assert.Equal(9600, best.RoadArea + best.Plots.Sum(p => p.Area) + best.ReservedArea, 3);

        var region = EstateGenerator.Polygons(new WKTReader().Read(best.BoundaryWkt)).Single();
        // Feeding the layout's own boundary and roads WKT back through Repartition with the same
        // options must give the same plot count.
        var redone = EstateGenerator.Repartition(region, new WKTReader().Read(best.RoadsWkt), Crs, best.Options);
        Assert.Equal(best.Plots.Count, redone.Plots.Count);

        // A road across the middle: the plots on both its sides face it.
        var field = EstateGenerator.Boundary([new(540000, 720000), new(540200, 720000), new(540200, 720130), new(540000, 720130)]);
        // A 200 m × 130 m field with the road line about 65.33 m up from its south edge. With 15 m
        // wide plots, 13 fit on each side along 200 m (200 / 15 ≈ 13.3), giving 26.
        var across = EstateGenerator.Generate(field, "Minna / UTM zone 31N", new EstateOptions { Width = 15, Depth = 30 }, [[new(539990, 720065.3333333), new(540210, 720065.3333333)]])[0];
        Assert.Equal(26, across.Plots.Count);
        // Half of the 26 plots have centroids north of the road line, so both sides are filled.
        Assert.Equal(13, across.Plots.Count(p => new WKTReader().Read(p.Wkt).Centroid.Y > 720065.3333333));
    }

    [Fact]
    public void Road_modes_and_kinds_decide_what_road_is_laid_and_deducted()
    {
        var boundary = EstateGenerator.Boundary(Parcel);

        var automatic = EstateGenerator.Generate(boundary, Crs, new EstateOptions { RoadMode = RoadLayoutMode.Automatic }, SouthRoad)[0];
        // Automatic mode is expected to lay more road than the single 540 m² frontage, and so to
        // open more than 7 plots.
        Assert.True(automatic.RoadArea > 120 * 4.5 && automatic.Plots.Count > 7);

        // This line lies 4.5 m south of the parcel, entirely outside the boundary.
        IReadOnlyList<IReadOnlyList<Coordinate>> outside = [[new(-10, -4.5), new(130, -4.5)]];
        var external = EstateGenerator.Generate(boundary, Crs, new EstateOptions { RoadKind = EstateRoadKind.ExistingExternal }, outside)[0];
        // An existing external road takes no area from the parcel, yet still gives the 7 plots
        // their frontage.
        Assert.Equal(0, external.RoadArea);
        Assert.Equal(7, external.Plots.Count);
    }

    [Fact]
    public void Bad_boundaries_and_options_are_refused()
    {
        var boundary = EstateGenerator.Boundary(Parcel);
        // These four corners cross over each other, making a bow-tie outline that Boundary
        // refuses.
        Assert.Throws<ArgumentException>(() => EstateGenerator.Boundary([new(0, 0), new(10, 10), new(10, 0), new(0, 10)]));
        Assert.Throws<ArgumentException>(() => EstateGenerator.Generate(boundary, Crs, new EstateOptions { Remainder = RemainderPolicy.Optimize }, SouthRoad));
        Assert.Throws<ArgumentException>(() => EstateGenerator.Generate(boundary, Crs, new EstateOptions { TargetArea = 500 }, SouthRoad));
        // A road line far from the parcel, with nothing for the plots to front.
        Assert.Throws<ArgumentException>(() => EstateGenerator.Generate(boundary, Crs, new EstateOptions(), [[new(500, 500), new(600, 500)]]));
    }
}
