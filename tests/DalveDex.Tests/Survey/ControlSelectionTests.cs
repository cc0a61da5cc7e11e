/*
 * Tests for control mark selection. ControlClassification maps a name to an order and family,
 * ControlIndex answers nearest and bounding-box queries by family, ControlRecommender picks a
 * group of three around a parcel or explains why a family was rejected, and ControlSelectionCheck
 * validates a user's picks. Names compare without regard to case.
 */
using DalveDex.Geometry;
using DalveDex.Survey.Control;

namespace DalveDex.Tests.Survey;

public class ControlSelectionTests
{
    /// <summary>
    /// The null-forgiving operator assumes every name passed here classifies; one that did not
    /// would pass null into the record.
    /// </summary>
    private static IndexedControl C(long id, string name, double e, double n) =>
        new(id, name, new Coordinate(e, n), ControlClassification.Classify(name)!);

    [Fact]
    public void Names_classify_by_their_longest_family_prefix()
    {
        // "pbca 3" comes back upper-cased with the space removed as the canonical name PBCA3.
        Assert.Equal(new ControlClass(ControlOrder.Tertiary, "PBCA", "PBCA3"), ControlClassification.Classify("pbca 3"));
        Assert.Equal(new ControlClass(ControlOrder.First, "XTT", "XTT-12"), ControlClassification.Classify("XTT-12"));
        // A family can carry a suffix after the number, as MCS0009-P shows with family MCS-P.
        Assert.Equal(new ControlClass(ControlOrder.First, "MCS-P", "MCS0009-P"), ControlClassification.Classify("MCS0009-P"));
        // Neither name belongs to a recognised family, so Classify returns null.
        Assert.Null(ControlClassification.Classify("XTRA"));
        Assert.Null(ControlClassification.Classify("LCS12"));
        Assert.Equal(ControlOrder.Second, ControlClassification.OrderOf("yt"));
    }

    [Fact]
    public void The_index_returns_the_nearest_controls_of_a_family_with_their_bearings()
    {
        // XT1 lies 100 m due north and XT2 100 m due east; YT1 is closer than both but falls
        // outside the XT family.
        var index = new ControlIndex([C(1, "XT2", 100, 0), C(2, "XT1", 0, 100), C(3, "XT3", 5000, 5000), C(4, "YT1", 1, 1)]);

        var near = index.Nearest("xt", new Coordinate(0, 0), 2);

        Assert.Equal(["XT1", "XT2"], near.Select(n => n.Control.Name));
        // Bearings are rounded because computed values such as 90 may carry floating-point noise.
        Assert.Equal([0.0, 90.0], near.Select(n => Math.Round(n.Bearing.Degrees, 9)));
        Assert.Equal(100, near[0].Distance.Metres, 9);
        var box = BoundingBox.FromCorners(new Coordinate(-10, -10), new Coordinate(200, 200));
        // The box from (-10,-10) to (200,200) holds XT1, XT2 and YT1; the XT filter leaves two of
        // them.
        Assert.Equal(2, index.Within(box, "XT").Count());
        Assert.Equal(3, index.Within(box).Count());
    }

    [Fact]
    public void The_index_search_widens_past_empty_cells_and_refuses_what_it_cannot_answer()
    {
        // With 100 m cells, XT3 lies many empty cells from the origin, yet Nearest still returns
        // it.
        var index = new ControlIndex([C(1, "XT1", 0, 100), C(2, "XT3", 5000, 5000), C(3, "XT2", 150, 0)], cellMetres: 100);

        Assert.Equal(["XT1", "XT2", "XT3"], index.Nearest("XT", new Coordinate(0, 0)).Select(n => n.Control.Name));
        Assert.Empty(index.Nearest("ZTT", new Coordinate(0, 0)));
        // An unknown family or a count of zero gives an empty result rather than an exception.
        Assert.Empty(index.Nearest("XT", new Coordinate(0, 0), 0));
    }

    [Fact]
    public void The_recommended_three_surround_the_parcel()
    {
        // XT1 to the north, XT2 to the south-east and XT3 to the south-west enclose the origin;
        // XT4 lies far away.
        var result = ControlRecommender.Recommend(
            [C(1, "XT1", 0, 100), C(2, "XT2", 100, -100), C(3, "XT3", -100, -100), C(4, "XT4", 3000, 3000)],
            new Coordinate(0, 0));

        var best = Assert.IsType<ControlGroupSuggestion>(result.Best);
        Assert.Equal("XT", best.Family);
        Assert.True(best.ParcelInside);
        // The names are sorted before comparing, so the order of the group does not matter.
        Assert.Equal(["XT1", "XT2", "XT3"], best.Controls.Select(c => c.Name).Order());
    }

    [Fact]
    public void Families_too_small_or_in_a_line_are_reported_not_recommended()
    {
        // YT has only two marks, and all three ZTT marks lie on the line E = 0.
        var result = ControlRecommender.Recommend(
            [C(1, "YT1", 0, 100), C(2, "YT2", 100, 0), C(3, "ZTT1", 0, 500), C(4, "ZTT2", 0, 600), C(5, "ZTT3", 0, 700)],
            new Coordinate(0, 0));

        Assert.Null(result.Best);
        Assert.Equal(
            ["YT: only 2 control(s) in the database; three are needed.",
             "ZTT: no suitable group of three among the 3 nearest (1 nearly in a straight line, 0 too close together)."],
            result.Rejected.Order());
    }

    [Fact]
    public void A_control_survey_needs_three_present_controls_of_one_type()
    {
        Func<string, bool> all = _ => true;

        Assert.Equal((true, ""), ControlSelectionCheck.Check(["XT1", "XT2", "XT3"], all));
        // "xt1" repeats XT1 and " " is blank, so only two distinct picks count.
        Assert.Equal((false, "Control Survey needs three suitable controls; only 2 selected."),
            ControlSelectionCheck.Check(["XT1", "xt1", "XT2", " "], all));
        // The predicate reports XT3 as absent from the project.
        Assert.Contains("XT3 is not in the project", ControlSelectionCheck.Check(["XT1", "XT2", "XT3"], id => id != "XT3").Reason);
        Assert.Contains("mix types (XT, YT)", ControlSelectionCheck.Check(["XT1", "XT2", "YT3"], all).Reason);
    }
}
