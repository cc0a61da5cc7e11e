/*
 * Builds survey plan documents from a fixed 40 m by 30 m parcel and checks their page layout,
 * their rendering, the composed key plan and the leg table. Build runs three stages in order:
 * PlanSurveyContent turns the points into coordinates and legs, PlanLayoutEngine places the page
 * blocks from the template, the drawing extent and those counts, and PlanDocument joins the
 * layout, survey, title and optional key plan. Draw renders the first sheet into a Skia bitmap at
 * a given pixels per millimetre, and Ink counts non-white pixels inside a page rectangle at that
 * same scale, so tests pass one scale to both. CadImportTests reuse Build to get a plan for the
 * DWG writer.
 */
using DalveDex.Core.Precision;
using DalveDex.Geometry;
using DalveDex.Layout;
using DalveDex.Layout.Rendering;
using DalveDex.Rendering;
using DalveDex.Rendering.Skia;
using DalveDex.Survey;
using DalveDex.Survey.Control;
using SkiaSharp;

namespace DalveDex.Tests.Layout;

public class PlanSheetTests
{
    // A closed 40 m by 30 m traverse.
    internal static readonly SurveyPoint[] Parcel =
    [
        new("P1", new Coordinate(1000, 2000)), new("P2", new Coordinate(1040, 2000)),
        new("P3", new Coordinate(1040, 2030)), new("P4", new Coordinate(1000, 2030)),
    ];

    /// <summary>
    /// A fixed date keeps the title content the same on every run, and the area text matches the
    /// parcel, 40 × 30 = 1200 m².
    /// </summary>
    private static TitleBlockContent Title() =>
        TitleBlockContent.Create("A. Client", "Plot 5", "Ikeja", "Lagos", "B. Surveyor", "LA/123", "UTM 31N", "1200 m²",
            PlanScale.FromDenominator(500), new DateTimeOffset(2026, 1, 2, 0, 0, 0, TimeSpan.Zero));

    internal static (PlanDocument Document, PlanSurveyContent Survey) Build(SurveyPlanTemplate template, PlanDrafting? drafting = null,
        KeyPlanContent? keyPlan = null, PaperSize? paper = null, PageOrientation? orientation = null)
    {
        var survey = PlanSurveyContent.Create(Parcel, template, PrecisionPolicy.Default);
        var layout = PlanLayoutEngine.Build(template, survey.DrawingExtent, survey.Coordinates.Count, survey.Legs.Count,
            paperOverride: paper, orientationOverride: orientation, drafting: drafting);
        return (PlanDocument.Build(layout, survey, Title(), null, keyPlan), survey);
    }

    internal static SKBitmap Draw(PlanDocument document, double pixelsPerMillimetre = 2)
    {
        var page = document.Layout.Page;
        // The page is measured in millimetres, so an A3 landscape page at the default 2 px/mm
        // gives an 840 by 594 pixel bitmap.
        var bitmap = new SKBitmap((int)(page.Width * pixelsPerMillimetre), (int)(page.Height * pixelsPerMillimetre));
        using var canvas = new SKCanvas(bitmap);
        // Only the first sheet is rendered.
        using (var surface = new SkiaDrawingSurface(canvas, new ScreenSize(bitmap.Width, bitmap.Height)))
            PlanRenderer.RenderSheet(surface, document, document.Sheets[0], new PageTransform(pixelsPerMillimetre));
        return bitmap;
    }

    internal static int Ink(SKBitmap bitmap, PageRect region, double pixelsPerMillimetre = 2)
    {
        int count = 0;
        // Both ranges start at the rectangle's scaled top-left and stop before its scaled right
        // and bottom edges, truncated to whole pixels, so a 2 mm square at 2 px/mm covers 4 by 4
        // pixels.
        for (int x = (int)(region.X * pixelsPerMillimetre); x < (int)(region.Right * pixelsPerMillimetre); x++)
            for (int y = (int)(region.Y * pixelsPerMillimetre); y < (int)(region.Bottom * pixelsPerMillimetre); y++)
                if (bitmap.GetPixel(x, y) != SKColors.White) count++;
        return count;
    }

    [Fact]
    public void A_boundary_plan_is_laid_out_inside_its_sheet_and_drawn_to_a_png_with_the_parcel_where_the_layout_put_it()
    {
        var (document, survey) = Build(SurveyPlanTemplate.NigerianBoundaryPlan, paper: PaperSize.A3, orientation: PageOrientation.Landscape);
        var layout = document.Layout;

        Assert.Equal(new PageRect(0, 0, 420, 297), layout.Page);
        // FrameOuter is the only block allowed to lie outside Content.
        foreach (var block in new[] { layout.FrameOuter, layout.Content, layout.Drawing, layout.TitleBlock, layout.CoordinateTable, layout.BearingTable, layout.NorthArrow, layout.ScaleBar })
        {
            Assert.True(block.IsUsable, block.ToString());
            Assert.True(layout.Content.Contains(block) || block == layout.FrameOuter, block.ToString());
        }
        // The north arrow is not in this list, so it is not checked against the drawing.
        foreach (var block in new[] { layout.TitleBlock, layout.CoordinateTable, layout.BearingTable, layout.ScaleBar })
            Assert.False(layout.Drawing.Intersects(block));
        Assert.True(layout.FitsWithoutClipping);
        // The title block stands in the right-hand column, beside the drawing.
        Assert.Equal(layout.Content.Right, layout.TitleBlock.Right, 6);
        Assert.True(layout.TitleBlock.X >= layout.Drawing.Right);
        Assert.Equal(2, document.Schedules.Count);
        Assert.Single(document.Sheets);

        using var bitmap = Draw(document);
        var path = Path.Combine(Path.GetTempPath(), $"dalvedex-plan-{Guid.NewGuid():N}.png");
        try
        {
            // Round-trips through a PNG file so the checks run on the decoded image, not on the
            // bitmap in memory.
            using (var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100))
                File.WriteAllBytes(path, data.ToArray());
            using var png = SKBitmap.Decode(path);
            // The west boundary runs from P1 to P4; its middle is inked, the middle of the parcel is not.
            var west = layout.Projection.ToPage(new Coordinate(1000, 2015));
            Assert.True(Ink(png, new PageRect(west.X - 1, west.Y - 1, 2, 2)) > 0);
            var inside = layout.Projection.ToPage(new Coordinate(1020, 2015));
            Assert.Equal(0, Ink(png, new PageRect(inside.X - 2, inside.Y - 2, 4, 4)));
            Assert.True(Ink(png, layout.TitleBlock) > 0);
            Assert.True(Ink(png, layout.CoordinateTable) > 0);
        }
        finally
        {
            // Runs even when an assertion fails, so the temporary PNG is always removed.
            File.Delete(path);
        }
    }

    [Fact]
    public void The_charting_plan_stacks_arrow_header_scale_bar_and_footer_above_the_drawing_and_draws_them()
    {
        var (document, _) = Build(SurveyPlanTemplate.NigerianChartingPlan);
        var layout = document.Layout;

        Assert.Equal(new PageRect(0, 0, 215.9, 355.6), layout.Page);
        // Page Y grows downward here, since each block's Bottom must not pass the next one's Y;
        // the stack runs north arrow, top header, scale bar, bottom header, then drawing.
        Assert.True(layout.NorthArrow.Bottom <= layout.HeaderTop.Y);
        Assert.True(layout.HeaderTop.Bottom <= layout.ScaleBar.Y);
        Assert.True(layout.ScaleBar.Bottom <= layout.HeaderBottom.Y);
        Assert.True(layout.HeaderBottom.Bottom <= layout.Drawing.Y);
        Assert.True(layout.Content.Contains(layout.Drawing));
        Assert.True(layout.FitsWithoutClipping);
        // No key plan is passed, so the inset gets no usable space.
        Assert.False(layout.KeyPlan.IsUsable);

        using var bitmap = Draw(document);
        Assert.True(Ink(bitmap, layout.HeaderTop) > 0);
        Assert.True(Ink(bitmap, layout.ScaleBar) > 0);
        Assert.True(Ink(bitmap, layout.NorthArrow) > 0);
    }

    [Fact]
    public void A_control_plan_gets_its_key_plan_inset_and_the_inset_is_composed_and_drawn()
    {
        var network = new ControlNetwork();
        network.Add(ControlPoint.Create("SC1", new Coordinate(900, 1900)));
        network.Add(ControlPoint.Create("SC2", new Coordinate(1100, 1900)));
        var keyPlan = KeyPlanContent.Create(network, Parcel,
            new KeyPlanSpec { KnownIds = ["SC1", "SC2"], EntryStation = "SC1", EntryPoint = "P1", ExitStation = "SC2", ExitPoint = "P3" })
            with { Callouts = ["SC1"], Placements = new KeyPlanAnnotationSink() };
        var drafting = new PlanDrafting
        {
            PlanMode = SurveyPlanMode.Control,
            InsetPosition = ControlInsetPosition.BottomRight,
            InsetSize = ControlInsetSize.Custom,
            InsetWidthMillimetres = 120,
            InsetHeightMillimetres = 90,
        };

        // Default drafting is not control mode, so even with key plan content the inset gets no
        // space.
        var (normal, _) = Build(SurveyPlanTemplate.NigerianChartingPlan, new PlanDrafting(), keyPlan);
        Assert.False(normal.Layout.KeyPlan.IsUsable);

        var (document, _) = Build(SurveyPlanTemplate.NigerianChartingPlan, drafting, keyPlan);
        var layout = document.Layout;
        Assert.Same(keyPlan, document.KeyPlan);
        // The custom 120 by 90 mm inset sits in the drawing's bottom-right corner, sharing the
        // drawing's right and bottom edges.
        Assert.Equal(new PageRect(layout.Drawing.Right - 120, layout.Drawing.Bottom - 90, 120, 90), layout.KeyPlan);

        var scene = KeyPlanRenderer.Compose(layout, layout.KeyPlan, keyPlan)!;
        Assert.Equal(4, scene.Symbols.Count);    // two stations, two parcel points
        Assert.Contains(scene.Annotations, a => a.Key == "name:SC1");
        Assert.Contains(scene.Annotations, a => a.Key == "leg:SC1>SC2");
        Assert.Contains(scene.Annotations, a => a.Key == "callout:SC1" && a.Leader.Count > 0);
        // An annotation may fall outside the inset only when it is flagged as a conflict.
        Assert.All(scene.Annotations, a => Assert.True(layout.KeyPlan.Contains(a.Box) || a.Conflict, a.Key));
        // Every composed annotation is also recorded in the placement sink.
        Assert.Equal(scene.Annotations.Count, keyPlan.Placements!.Items.Count);

        using var bitmap = Draw(document);
        Assert.True(Ink(bitmap, layout.KeyPlan) > 200);

        // A display offset moves only the station's marker; the leg keeps its true 200 m.
        var moved = KeyPlanContent.Create(network, Parcel,
            new KeyPlanSpec { KnownIds = ["SC1", "SC2"], StationDisplayOffsets = new Dictionary<string, double[]> { ["SC2"] = [30, 40] } });
        // SC2 is displayed at (1100 + 30, 1900 + 40), but the chain distance comes from the true
        // positions, 1100 - 900 = 200 m, not the displayed span of about 233.45 m.
        Assert.Equal(new Coordinate(1130, 1940), moved.Stations.Single(s => s.Id == "SC2").Position);
        Assert.Equal("200.00m", moved.Legs.Single(l => l.IsChain).DistanceText);
    }

    [Fact]
    public void The_leg_table_holds_every_leg_inside_the_frame_off_the_parcel()
    {
        var (document, survey) = Build(SurveyPlanTemplate.NigerianChartingPlan, new PlanDrafting { LegDisplay = PlanLegDisplay.Table });
        var layout = document.Layout;

        var table = LegTableLayout.Compute(layout, survey)!;

        Assert.True(table.HasTable);
        // The closed four-point parcel has four legs, one row each, and the first row starts with
        // its end points P1 and P2.
        Assert.Equal(4, table.Rows.Count);
        Assert.Equal(["P1", "P2"], table.Rows[0][..2]);
        Assert.True(layout.FrameInner.Contains(table.Table));
        Assert.False(table.Table.Intersects(layout.GeometryExtent));
        // An empty Overlaps string means the table overlaps nothing it was checked against.
        Assert.Equal(string.Empty, table.Overlaps);
        // With the table on, the legs are no longer annotated along the lines; Labels keeps them there.
        Assert.False(layout.Template.AnnotateLegs);
        // Default drafting asks for no table, so Compute returns null.
        Assert.Null(LegTableLayout.Compute(Build(SurveyPlanTemplate.NigerianChartingPlan, new PlanDrafting()).Document.Layout, survey));
        Assert.True(Build(SurveyPlanTemplate.NigerianChartingPlan, new PlanDrafting()).Document.Layout.Template.AnnotateLegs);
    }
}
