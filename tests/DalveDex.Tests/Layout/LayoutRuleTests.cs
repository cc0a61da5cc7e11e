/*
 * Exercises the page-layout rules. Plan and sheet templates must survive a JSON round trip,
 * ScaleEngine picks the first standard scale at which the parcel fits, and point labels are always
 * placed but flagged when crowded. PageRect measures in millimetres from the top-left corner,
 * paper sizes swap their sides with orientation, blocks are clamped into a frame, and title-block
 * fields are substituted by name.
 */
using System.Text.Json;
using DalveDex.Geometry;
using DalveDex.Layout;
using DalveDex.Layout.Templates;

namespace DalveDex.Tests.Layout;

public class LayoutRuleTests
{
    [Fact]
    public void A_plan_template_and_a_sheet_template_come_back_equal_from_their_json()
    {
        // Each built-in plan template is compared with its round-tripped copy by Assert.Equal, so
        // the template type must compare by value.
        foreach (var template in SurveyPlanTemplate.BuiltIn)
        {
            var json = template.ToJson();
            Assert.Equal(template, SurveyPlanTemplate.FromJson(json));
            Assert.Contains("\"Composition\"", json);
        }
        Assert.Contains("\"ChartingHeader\"", SurveyPlanTemplate.NigerianChartingPlan.ToJson());
        // A JSON literal null is rejected with JsonException rather than yielding a null template.
        Assert.Throws<JsonException>(() => SurveyPlanTemplate.FromJson("null"));

        var sheet = TemplateLayout.FromBuiltIn("Nigerian", PaperSize.A3, landscape: false);
        var back = SheetTemplate.FromJson(sheet.ToJson());
        Assert.Equal(sheet.Entities.Count, back.Entities.Count);
        // Entities are compared field by field, including the first coordinate of each, rather
        // than as whole objects.
        Assert.Equal(sheet.Entities.Select(e => (e.Id, e.Kind, e.Text, e.Underline, e.Points[0][0])),
            back.Entities.Select(e => (e.Id, e.Kind, e.Text, e.Underline, e.Points[0][0])));
        Assert.Equal(sheet.Regions, back.Regions);
        Assert.True(back.Regions.Single(r => r.Kind == TemplateRegionKind.TitleBlock).IsFixed);
        Assert.Equal(PaperSize.A3, back.Paper);

        // Converted from A4 portrait to A3 landscape, the stretch-anchored border follows the paper's edges.
        var converted = TemplateLayout.ConvertTo(TemplateLayout.FromBuiltIn("Nigerian", PaperSize.A4, landscape: false), "A3", 420, 297);
        var border = converted.Entities.First(e => e.Kind == TemplateEntityKind.Rectangle);
        Assert.Equal((10, 410), (Math.Round(border.Points[0][0] * 420, 6), Math.Round(border.Points[1][0] * 420, 6)));
    }

    [Fact]
    public void The_scale_chosen_is_the_largest_standard_one_at_which_the_parcel_fits_the_drawing()
    {
        var extent = BoundingBox.FromCoordinates(PlanSheetTests.Parcel.Select(p => p.Position));
        var area = new PageRect(0, 0, 200, 150);

        var choice = ScaleEngine.Choose(new ScaleRequest(extent, area));

        // 40 m across 200 mm less 8% each side needs 1:218; 1:250 is the first standard scale that fits.
        Assert.Equal(PlanScale.FromDenominator(250), choice.Scale);
        // 1:250 fits while 1:200 does not, so the choice sits exactly at the boundary.
        Assert.True(ScaleEngine.Fits(choice.Scale, extent, area));
        Assert.False(ScaleEngine.Fits(PlanScale.FromDenominator(200), extent, area));
        // An empty drawing area can hold no scale, so Choose throws.
        Assert.Throws<ArgumentException>(() => ScaleEngine.Choose(new ScaleRequest(extent, PageRect.Empty)));
    }

    [Fact]
    public void Point_labels_that_cannot_clear_what_is_already_there_are_reported_as_conflicts()
    {
        var (document, survey) = PlanSheetTests.Build(SurveyPlanTemplate.NigerianBoundaryPlan);
        var layout = document.Layout;

        // With nothing to avoid, no label conflicts, and the four labels come back in point order.
        var free = PlanAnnotationLayout.PointLabels(layout, survey, []);
        Assert.All(free, label => Assert.False(label.Conflict));
        Assert.Equal(["P1", "P2", "P3", "P4"], free.Select(l => l.Text));

        // Everything round the parcel taken: every label is placed anyway, and flagged.
        var taken = layout.GeometryExtent.Inset(-60);
        var crowded = PlanAnnotationLayout.PointLabels(layout, survey, [taken]);
        Assert.All(crowded, label => Assert.True(label.Conflict));
        // Every conflicting label carries a non-empty leader.
        Assert.All(crowded, label => Assert.NotEmpty(label.Leader));
    }

    [Fact]
    public void Page_rectangles_measure_down_from_the_top_left_and_inset_left_top_right_bottom()
    {
        var r = new PageRect(10, 20, 100, 50);
        // Inset(1, 2, 3, 4) takes left, top, right and bottom: x becomes 10+1=11, y becomes
        // 20+2=22, width becomes 100-1-3=96, and height becomes 50-2-4=44. A single argument
        // applies to all four sides, so -0.5 adds 1 to width and height.
        Assert.Equal(new PageRect(11, 22, 96, 44), r.Inset(1, 2, 3, 4));
        Assert.Equal(new PageRect(9.5, 19.5, 101, 51), r.Inset(-0.5));
        // Inset(60) on a 100×50 rectangle gives a negative height (50-120), which is not usable;
        // an empty or NaN rectangle is not usable either.
        Assert.False(r.Inset(60).IsUsable);
        Assert.False(PageRect.Empty.IsUsable);
        Assert.False(new PageRect(0, 0, double.NaN, 1).IsUsable);

        // SplitTop(15) returns the top band (y 20 to 35) and the remainder (y 35 to 70).
        // SplitTop(80) exceeds the height of 50, so the remainder is clamped to zero height at y
        // 70.
        Assert.Equal((new PageRect(10, 20, 100, 15), new PageRect(10, 35, 100, 35)), r.SplitTop(15));
        Assert.Equal((new PageRect(10, 20, 100, 35), new PageRect(10, 55, 100, 15)), r.SplitBottom(15));
        Assert.Equal((new PageRect(10, 20, 70, 50), new PageRect(80, 20, 30, 50)), r.SplitRight(30));
        Assert.Equal(new PageRect(10, 70, 100, 0), r.SplitTop(80).Remainder);

        // Contains includes the right and bottom edges at (110, 70). Intersects needs an overlap
        // of positive area, so touching edges or a zero-size rectangle do not count.
        Assert.True(r.Contains(new PagePoint(110, 70)));
        Assert.False(r.Contains(new PagePoint(110.01, 70)));
        Assert.True(r.Contains(r));
        Assert.False(r.Contains(r.Inset(-1, 0, 0, 0)));
        Assert.True(r.Intersects(new PageRect(109, 69, 5, 5)));
        Assert.False(r.Intersects(new PageRect(110, 20, 5, 5)));   // touching only
        Assert.False(r.Intersects(new PageRect(50, 40, 0, 0)));    // no size
    }

    [Fact]
    public void Paper_turns_with_its_orientation_and_a_custom_sheet_takes_its_sides_in_either_order()
    {
        Assert.Equal(new PageRect(0, 0, 420, 297), PaperSize.A3.Bounds(PageOrientation.Landscape));
        // Automatic orientation yields portrait here, with the long side vertical.
        Assert.Equal(new PageRect(0, 0, 297, 420), PaperSize.A3.Bounds(PageOrientation.Automatic));
        // FromName ignores surrounding spaces and case and returns the shared instance; "Custom"
        // is not a named size.
        Assert.Same(PaperSize.Legal, PaperSize.FromName(" legal "));
        Assert.Null(PaperSize.FromName("Custom"));
        // Custom puts the shorter side first, so 500×300 equals 300×500. Inches convert at 25.4
        // mm, so 8.5 in becomes 215.9 mm.
        Assert.Equal(new PaperSize("Custom", 300, 500), PaperSize.Custom("Custom", 500, 300));
        Assert.Equal(215.9, PaperSize.Custom("Inch", 11, 8.5, LengthUnit.Inch).ShortSideMillimetres, 9);
        // An unrecognised paper name resolves to A3.
        Assert.Equal(PaperSize.A3, new SurveyPlanTemplate { Name = "x", PaperSizeName = "B9" }.ResolvePaperSize());
        // Legal portrait is 215.9 × 355.6 mm. The margins leave 191.9 × 319.6 starting at (12,
        // 18), that is 12 mm on each side and 18 mm at top and bottom.
        Assert.Equal(new PageRect(12, 18, 191.9, 319.6), SurveyPlanTemplate.NigerianChartingPlan.Margins.Apply(PaperSize.Legal.Bounds(PageOrientation.Portrait)));
    }

    [Fact]
    public void A_moved_block_stays_inside_the_frame_and_a_block_not_drawn_stays_put()
    {
        var frame = new PageRect(0, 0, 100, 100);
        var block = new PageRect(10, 10, 20, 20);

        // An offset of (500, -500) is clamped so the 20×20 block sits at x 80 = 100-20 and y 0. A
        // block wider than the frame (120 against 100) is pinned at x 0, and an empty block is
        // returned unchanged.
        Assert.Equal(new PageRect(80, 0, 20, 20), ControlInsetLayout.Offset(block, frame, 500, -500));
        Assert.Equal(new PageRect(0, 0, 120, 20), ControlInsetLayout.Offset(new PageRect(10, 0, 120, 20), frame, 5, 0));
        Assert.Equal(PageRect.Empty, ControlInsetLayout.Offset(PageRect.Empty, frame, 5, 5));
    }

    [Fact]
    public void Template_fields_read_the_title_block_by_name_and_a_line_of_blank_fields_draws_nothing()
    {
        var title = new TitleBlockContent();
        title.Set("Owner", "Chief A. Bello");
        title.Set("LocalGovernment", "Ikeja");

        // Field names match regardless of case, LGA reads the LocalGovernment entry, and a line
        // whose only field is blank resolves to an empty string. Placeholders fills each field
        // with its own token.
        Assert.Equal("Chief A. Bello", TemplateFields.Value("{owner}", title));
        Assert.Equal("LGA: Ikeja", TemplateFields.Resolve(new TemplateEntity { Kind = TemplateEntityKind.Text, Text = "LGA: {LGA}" }, title));
        Assert.Equal(string.Empty, TemplateFields.Resolve(new TemplateEntity { Kind = TemplateEntityKind.Text, Text = "{TOWN}" }, title));
        Assert.Equal("{FIRM}", TemplateFields.Placeholders().SurveyFirm);
    }
}
