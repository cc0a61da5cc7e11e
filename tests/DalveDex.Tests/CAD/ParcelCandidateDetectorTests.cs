/*
 * Tests for parcel detection in CAD entities. Closed polygons and open polylines whose ends meet
 * within a tolerance become parcels, and a text entity inside a parcel names it unless it reads as
 * an area note. A polyline that duplicates a polygon collapses into one parcel, and the clockwise
 * option reverses the vertex order while keeping the first corner.
 */
using DalveDex.CAD;
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Tests.CAD;

public class ParcelCandidateDetectorTests
{
    [Fact]
    public void Parcels_are_found_from_polygons_and_chained_polylines_and_named_by_the_text_inside()
    {
        // One 40 m × 30 m polygon and one 10 m × 10 m square made of two fence polylines. Each
        // fence has a gap at a joint, 0.02 m at (110, 10) and 0.03 m at (100, 0).
        CadEntity[] entities =
        [
            new CadPolygon("BOUNDARY", [new(0, 0), new(40, 0), new(40, 30), new(0, 30)]),
            new CadText("LABELS", new(20, 15), "PLOT 7"),
            // A second parcel drawn as two open lines that meet within 5 cm.
            new CadPolyline("FENCES", [new(100, 0), new(110, 0), new(110, 10)]),
            new CadPolyline("FENCES", [new(110.02, 10), new(100, 10), new(100, 0.03)]),
            new CadText("LABELS", new(105, 5), "AREA 100 m²"),
        ];

        // The second argument is the prefix for the boundary point ids, as the B1…B4 below show.
        var candidates = ParcelCandidateDetector.Detect(entities, "B");

        Assert.Equal(2, candidates.Count);
        Assert.Equal("PLOT 7", candidates[0].Name);
        // 40 × 30 = 1200 m².
        Assert.Equal(1200, candidates[0].Area.SquareMetres, 6);
        // The four corners are numbered in order after the prefix.
        Assert.Equal(["B1", "B2", "B3", "B4"], candidates[0].Points.Select(p => p.Id));
        Assert.All(candidates[0].Points, p => Assert.Equal(SurveyPointKind.Boundary, p.Kind));
        // The area note is not taken for a name.
        Assert.Equal("Parcel 2", candidates[1].Name);
        Assert.Null(candidates[1].SuggestedLabel);
        // The chained fences close into one ring whose joined ends are merged, leaving 4 corners
        // rather than 6 points.
        Assert.Equal(4, candidates[1].VertexCount);
    }

    [Fact]
    public void A_closed_polyline_over_a_polygon_is_one_parcel_and_clockwise_keeps_the_first_corner()
    {
        Coordinate[] ring = [new(0, 0), new(10, 0), new(10, 10), new(0, 10)];
        // The polyline repeats the polygon's ring with its first point added again to close it.
        CadEntity[] entities = [new CadPolygon("A", ring), new CadPolyline("B", [.. ring, ring[0]])];

        // The ring is given counter-clockwise, so asking for clockwise order must reverse it.
        var candidate = Assert.Single(ParcelCandidateDetector.Detect(entities, clockwise: true));

        // The polygon from layer A is the one kept.
        Assert.Equal("A", candidate.LayerName);
        // The order is reversed around the fixed start corner (0, 0).
        Assert.Equal([new(0, 0), new(0, 10), new(10, 10), new(10, 0)], candidate.Vertices);
    }
}
