/*
 * Tests hit testing, snapping, window and crossing selection, and zooming about the cursor. The
 * scene is a 100 m square boundary with a control station 3 m inside its west edge, seen through a
 * 200 by 200 camera. Scene builds a fresh drawing and camera for each test, so a layer lock set in
 * one test never reaches another.
 */
using DalveDex.CAD;
using DalveDex.Geometry;
using DalveDex.Rendering;

namespace DalveDex.Tests.Rendering;

public class PickServiceTests
{
    private static (CadDrawing Drawing, Camera Camera, CadPolygon Boundary, CadControlPoint Station) Scene()
    {
        var drawing = new CadDrawing();
        var boundary = new CadPolygon(StandardLayers.Boundary, [new(0, 0), new(100, 0), new(100, 100), new(0, 100)]);
        var station = new CadControlPoint(StandardLayers.Control, new(3, 50), "SSM 1");
        drawing.AddRange([boundary, station]);
        // One pixel to the metre, centred on the square.
        var camera = new Camera { Viewport = new ScreenSize(200, 200) };
        camera.CentreOn(new Coordinate(50, 50));
        return (drawing, camera, boundary, station);
    }

    [Fact]
    public void A_control_station_at_the_edge_of_the_tolerance_wins_over_the_boundary_under_the_cursor()
    {
        var (drawing, camera, boundary, station) = Scene();
        // This screen point lies on the west edge of the boundary and 3 px from the station at (3,
        // 50).
        var onEdge = camera.ToScreen(new Coordinate(0, 50));

        Assert.Same(station, PickService.Pick(drawing, camera, onEdge));
        // Locking the control layer takes the station out of picking, so the boundary under the
        // cursor is picked instead.
        drawing.Layer(StandardLayers.Control).IsLocked = true;
        Assert.Same(boundary, PickService.Pick(drawing, camera, onEdge));
        // The centre is 50 m from every edge, well beyond the tolerance, so nothing is picked.
        Assert.Null(PickService.Pick(drawing, camera, camera.ToScreen(new Coordinate(50, 50))));
        // The point (96, 97) lies near the corner at (100, 100) and snaps to it.
        Assert.Equal(new Coordinate(100, 100), PickService.Snap(drawing, camera, camera.ToScreen(new Coordinate(96, 97))));
    }

    [Fact]
    public void A_window_takes_what_lies_wholly_inside_and_a_crossing_takes_what_it_touches()
    {
        var (drawing, camera, boundary, station) = Scene();
        var from = camera.ToScreen(new Coordinate(-10, 40));
        var to = camera.ToScreen(new Coordinate(20, 60));

        // Dragging from left to right makes a window, which takes only the station, since only it
        // lies wholly inside x −10..20, y 40..60. Dragging back from right to left makes a
        // crossing, which also takes the boundary it touches.
        Assert.Equal([station], PickService.PickWindow(drawing, camera, from, to));
        Assert.Equal(2, PickService.PickWindow(drawing, camera, to, from).Count);
    }

    [Fact]
    public void Zooming_about_a_point_keeps_it_under_the_cursor()
    {
        var camera = new Camera { Viewport = new ScreenSize(400, 300) };
        camera.ZoomTo(BoundingBox.FromCorners(new Coordinate(1000, 2000), new Coordinate(1200, 2100)));
        var cursor = new ScreenPoint(310, 40);
        var under = camera.ToWorld(cursor);

        // Zooming in by 2.5 about the cursor narrows the 200 m extent and keeps the world point
        // under the cursor fixed.
        camera.ZoomAbout(2.5, cursor);

        var after = camera.ToScreen(under);
        Assert.Equal(cursor.X, after.X, 6);
        Assert.Equal(cursor.Y, after.Y, 6);
        Assert.True(camera.VisibleExtent().Width < 200);
    }
}
