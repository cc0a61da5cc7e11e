/*
 * Renders drawings through SceneRenderer onto 200 by 200 Skia bitmaps in the light theme, then
 * checks pixels. The checks cover boundary lines, the selection colour, hidden layers, how much
 * text each control-label mode adds and the dash pattern of each line style. Render zooms the
 * camera to the drawing's visible extent. Parcel builds a 100 m square on a boundary layer drawn 3
 * px wide. Ink counts pixels whose red channel is below 160 as drawn.
 */
using DalveDex.CAD;
using DalveDex.Core.Styling;
using DalveDex.Geometry;
using DalveDex.Rendering;
using DalveDex.Rendering.Skia;
using SkiaSharp;

namespace DalveDex.Tests.Rendering;

public class SceneRendererTests
{
    private static readonly ScreenSize Size = new(200, 200);

    /// <summary>
    /// The caller disposes the returned bitmap; the canvas and surface are disposed here once
    /// drawing is done.
    /// </summary>
    private static SKBitmap Render(CadDrawing drawing, SceneRenderOptions options)
    {
        var camera = new Camera { Viewport = Size };
        camera.ZoomTo(drawing.VisibleExtent()!.Value);
        var bitmap = new SKBitmap(200, 200);
        using var canvas = new SKCanvas(bitmap);
        using var surface = new SkiaDrawingSurface(canvas, Size);
        new SceneRenderer().Render(surface, drawing, camera, RenderTheme.Light, options);
        return bitmap;
    }

    private static CadDrawing Parcel(out CadPolygon boundary)
    {
        var drawing = new CadDrawing();
        drawing.Layer(StandardLayers.Boundary).LineWidth = 3;
        boundary = new CadPolygon(StandardLayers.Boundary, [new(0, 0), new(100, 0), new(100, 100), new(0, 100)]);
        drawing.Add(boundary);
        return drawing;
    }

    /// <summary>
    /// Both ranges are half-open, so toX and toY are not counted.
    /// </summary>
    private static int Ink(SKBitmap bitmap, int fromX, int toX, int fromY, int toY)
    {
        int count = 0;
        for (int x = fromX; x < toX; x++)
            for (int y = fromY; y < toY; y++)
                if (bitmap.GetPixel(x, y).Red < 160) count++;
        return count;
    }

    [Fact]
    public void A_drawing_is_rendered_through_skia_to_a_png_that_holds_its_lines()
    {
        var drawing = Parcel(out _);
        drawing.Add(new CadControlPoint(StandardLayers.Control, new(50, 50), "SSM 1", labelMode: ControlLabelMode.None));
        using var bitmap = Render(drawing, new SceneRenderOptions { ShowGrid = false, ShowCrosshair = false });

        // A unique temp name keeps runs apart, and finally deletes the file even when an assertion
        // fails.
        var path = Path.Combine(Path.GetTempPath(), $"dalvedex-{Guid.NewGuid():N}.png");
        try
        {
            using (var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100))
                File.WriteAllBytes(path, data.ToArray());
            using var png = SKBitmap.Decode(path);
            // The camera fits the 100 m square into the middle 160 px: its west edge lies at x = 20.
            Assert.True(png.GetPixel(20, 100).Red < 100);
            // The south edge is at y = 180, and the control symbol sits at the centre, at pixel
            // (100, 100).
            Assert.True(png.GetPixel(100, 180).Red < 100);
            Assert.True(png.GetPixel(100, 100).Red < 100);
            // The corner lies outside the drawing, so it keeps the white background.
            Assert.Equal(SKColors.White, png.GetPixel(5, 5));
            Assert.True(png.GetPixel(60, 60).Red > 200);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void A_selected_boundary_is_drawn_in_the_selection_colour_and_a_hidden_layer_not_at_all()
    {
        var drawing = Parcel(out var boundary);
        using (var selected = Render(drawing, new SceneRenderOptions { ShowGrid = false, ShowCrosshair = false, Selection = new HashSet<Guid> { boundary.Id } }))
        {
            var blue = RenderTheme.Light.Selection;
            // A pixel on the west edge must match the theme's selection colour exactly in all
            // three channels.
            var pixel = selected.GetPixel(20, 100);
            Assert.Equal((blue.R, blue.G, blue.B), (pixel.Red, pixel.Green, pixel.Blue));
        }

        drawing.Layer(StandardLayers.Boundary).IsVisible = false;
        // Render zooms to the visible extent, so this point at (0, 0) keeps something visible
        // while the boundary layer is hidden.
        drawing.Add(new CadPoint(StandardLayers.Points, new(0, 0)));
        using var hidden = Render(drawing, new SceneRenderOptions { ShowGrid = false, ShowCrosshair = false, ShowScaleBar = false });
        // The top 90 rows must stay empty. The hidden boundary's top edge would fall at y = 20,
        // and the scale bar is turned off.
        Assert.Equal(0, Ink(hidden, 0, 200, 0, 90));
    }

    [Fact]
    public void A_control_label_with_coordinates_and_elevation_shows_the_extra_lines()
    {
        // The station sits at the top-left corner, at pixel (20, 20). Ink is counted from x = 30,
        // so each label mode is compared by the text it adds.
        int LabelInk(ControlLabelMode mode)
        {
            var drawing = Parcel(out _);
            drawing.Layer(StandardLayers.Boundary).IsVisible = false;
            drawing.Add(new CadControlPoint(StandardLayers.Control, new(0, 100, 312.5), "SSM 1", labelMode: mode));
            using var bitmap = Render(drawing, new SceneRenderOptions { ShowGrid = false, ShowCrosshair = false, ShowScaleBar = false });
            return Ink(bitmap, 30, 200, 0, 200);
        }

        var symbolOnly = LabelInk(ControlLabelMode.None);
        var idOnly = LabelInk(ControlLabelMode.IdOnly);
        var coordinates = LabelInk(ControlLabelMode.IdAndCoordinates);
        var withElevation = LabelInk(ControlLabelMode.IdCoordinatesAndElevation);
        Assert.True(idOnly > symbolOnly && coordinates > idOnly && withElevation > coordinates, $"{symbolOnly} {idOnly} {coordinates} {withElevation}");
    }

    [Fact]
    public void Line_styles_draw_their_own_dash_lengths()
    {
        // Draws a 2 px line across a 100 by 10 bitmap at y = 5 and reports whether pixel x is
        // inked.
        bool InkAt(LineStyle style, int x)
        {
            using var bitmap = new SKBitmap(100, 10);
            using var canvas = new SKCanvas(bitmap);
            using var surface = new SkiaDrawingSurface(canvas, new ScreenSize(100, 10));
            surface.Clear(RgbaColor.White);
            surface.DrawLine(new ScreenPoint(0, 5), new ScreenPoint(100, 5), new StrokeStyle(RgbaColor.Black, 2, style));
            return bitmap.GetPixel(x, 5).Red < 128;
        }

        // The default style is solid and inked at x = 16. Dashed has a gap there, and long dashed
        // is still drawn at 16 but has a gap at 28.
        Assert.True(InkAt(default(StrokeStyle).Style, 16));
        Assert.False(InkAt(LineStyle.Dashed, 16));
        Assert.True(InkAt(LineStyle.LongDashed, 16));
        Assert.False(InkAt(LineStyle.LongDashed, 28));
    }
}
