/*
 * Tests drive drawing edits through CommandHistory and check that Undo and Redo restore entity
 * positions, vertices, point ids, membership and z-order. Entity and control commands act on a
 * shared CadDrawing, and each Undo reverses the latest step, so the tests undo in the reverse of
 * execution order and assert the state after each step. The control test goes through a
 * ControlContext that holds both the control network and the drawing, so its commands must update
 * the network and redraw the matching stations and connections together.
 */
using System.Globalization;
using DalveDex.CAD;
using DalveDex.CAD.Commands;
using DalveDex.CAD.Control;
using DalveDex.Core.Commands;
using DalveDex.Core.Precision;
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Tests.CAD;

public class DrawingTests
{
    [Fact]
    public void Drawing_edits_undo_and_redo_through_the_command_history()
    {
        var drawing = new CadDrawing();
        var history = new CommandHistory();
        var fence = new CadPolyline(StandardLayers.Boundary, [new(0, 0), new(10, 0)]);
        var peg = new CadPoint(StandardLayers.Points, new(5, 5), "P1");

        // The peg starts at (5, 5) and the two moves add (2, 0) and then (3, 1), so it ends at
        // (10, 6); the fence's second vertex going from (10, 0) to (20, 0) makes the two-vertex
        // polyline 20 m long.
        history.Execute(new AddEntitiesCommand(drawing, [fence, peg]));
        history.Execute(new MoveEntitiesCommand(drawing, [peg], 2, 0));
        history.Execute(new MoveEntitiesCommand(drawing, [peg], 3, 1));
        history.Execute(new MoveVertexCommand(drawing, fence, 1, new(20, 0)));
        history.Execute(new RenamePointCommand(peg, "P9"));
        Assert.Equal(new Coordinate(10, 6), peg.Position);
        Assert.Equal(20, fence.Length.Metres, 9);

        // Undo returns the description of the step it reversed, which is how the test tells which
        // command came off the history.
        Assert.Equal("Rename P1 to P9", history.Undo());
        Assert.Equal("P1", peg.PointId);
        history.Undo();
        Assert.Equal(new Coordinate(10, 0), fence.Vertices[1]);
        // This one Undo takes the peg from (10, 6) straight back to (5, 5), so the history must
        // hold the two back-to-back moves of the same peg as a single step.
        history.Undo();
        Assert.Equal(new Coordinate(5, 5), peg.Position);
        Assert.Equal("Create 2 objects", history.Undo());
        Assert.Empty(drawing.Entities);
        // Redo re-adds both entities in their original order.
        history.Redo();
        Assert.Equal([fence, peg], drawing.Entities);
        // Add rejects an entity whose layer name the drawing does not hold.
        Assert.Throws<ArgumentException>(() => drawing.Add(new CadPoint("NO SUCH LAYER", new(0, 0))));
    }

    [Fact]
    public void Undoing_a_delete_puts_each_entity_back_in_its_place_in_the_z_order()
    {
        var drawing = new CadDrawing();
        CadEntity[] points = [.. Enumerable.Range(0, 4).Select(i => new CadPoint(StandardLayers.Points, new(i, i)))];
        drawing.AddRange(points);
        // The entities are passed out of z-order, 3 before 1, so undo has to restore each by its
        // own former index and not by the order of this list.
        var delete = new RemoveEntitiesCommand(drawing, [points[3], points[1]]);

        delete.Execute();
        Assert.Equal([points[0], points[2]], drawing.Entities);
        delete.Undo();
        Assert.Equal(points, drawing.Entities);
    }

    [Fact]
    public void A_boundary_is_composed_with_leg_labels_at_the_drawing_precision()
    {
        // Fixes the culture so the distance in the leg label uses a period as its decimal
        // separator.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var drawing = new CadDrawing();
        var boundary = new SurveyBoundary([
            new SurveyPoint("A", new(1000, 2000)), new SurveyPoint("B", new(1100, 2000)), new SurveyPoint("C", new(1100, 2050))]);

        new DrawingComposer(PrecisionPolicy.Default).Compose(drawing, boundary);

        var outline = Assert.Single(drawing.Entities.OfType<CadPolygon>());
        // Triangle A(1000, 2000), B(1100, 2000), C(1100, 2050) has a 100 m base and a 50 m height,
        // so its area is 0.5 × 100 × 50 = 2500 m².
        Assert.Equal(2500, outline.Area.SquareMetres, 6);
        Assert.Equal(3, drawing.Entities.OfType<CadPoint>().Count());
        var legs = drawing.Entities.OfType<CadText>().Where(t => t.LayerName == StandardLayers.Dimensions).ToList();
        Assert.Equal(3, legs.Count);
        // Leg A to B runs due east for 100 m, giving bearing 090° and the distance at two decimals
        // under the default precision policy.
        Assert.Equal("090° 00' 00\"   100.00 m", legs[0].Text);
        // The westward-bound closing leg is turned so that it never reads upside down.
        Assert.InRange(legs[2].RotationRadians, -Math.PI / 2, Math.PI / 2);
    }

    [Fact]
    public void Control_edits_redraw_the_stations_links_and_ties_and_undo_takes_them_back()
    {
        var drawing = new CadDrawing();
        var survey = new List<SurveyPoint> { new("P1", new(1050, 2000)) };
        // The delegate hands the context the survey points, so a tie to "P1" can find where to
        // draw.
        var context = new ControlContext(new ControlNetwork(), drawing, () => survey, new ControlDrawingOptions("Circle"));
        var history = new CommandHistory();

        history.Execute(new AddControlPointsCommand(context, [
            new ControlPoint { Id = "SSM 1", Position = new(1000, 2000) },
            new ControlPoint { Id = "SSM 2", Position = new(1000, 2100) }]));
        history.Execute(new AddControlLinkCommand(context, new ControlLink("SSM 1", "SSM 2")));
        history.Execute(new AddControlTieCommand(context, [new ControlTie("SSM 1", "P1")]));
        history.Execute(new MoveControlPointCommand(context, "SSM 2", new(1000, 2200)));

        var stations = drawing.Entities.OfType<CadControlPoint>().ToList();
        Assert.Equal(["SSM 1", "SSM 2"], stations.Select(s => s.ControlId));
        Assert.All(stations, s => Assert.Equal("Circle", s.SymbolStyle));
        var ties = drawing.Entities.OfType<CadControlConnection>().ToList();
        // The link is the first connection and the tie to P1 the second; the link's end has
        // followed SSM 2 to its moved position (1000, 2200).
        Assert.Equal([true, false], ties.Select(t => t.IsStationToStation));
        Assert.Equal(new Coordinate(1000, 2200), ties[0].To);

        // These two undos reverse the move and the tie, leaving only the link drawn; the next two
        // take away the link and then both stations.
        history.Undo();
        history.Undo();
        Assert.Single(drawing.Entities.OfType<CadControlConnection>());
        history.Undo();
        history.Undo();
        Assert.Empty(drawing.Entities);

        // Deleting the first and last of three stations and undoing puts each back in its place.
        history.Execute(new AddControlPointsCommand(context, [
            new ControlPoint { Id = "SSM 1", Position = new(1000, 2000) },
            new ControlPoint { Id = "SSM 2", Position = new(1000, 2100) },
            new ControlPoint { Id = "SSM 3", Position = new(1000, 2200) }]));
        // Removing the first and last of the three means undo must put them back on both sides of
        // SSM 2.
        history.Execute(new RemoveControlPointsCommand(context, ["SSM 1", "SSM 3"]));
        history.Undo();
        Assert.Equal(["SSM 1", "SSM 2", "SSM 3"], context.Network.Points.Select(p => p.Id));

        // Undoing a paste of a station the network already holds leaves that station in place.
        history.Execute(new AddControlPointsCommand(context, [
            new ControlPoint { Id = "SSM 2", Position = new(1000, 2100) },
            new ControlPoint { Id = "SSM 4", Position = new(1000, 2300) }]));
        // SSM 2 was already in the network, so undoing the paste removes only SSM 4.
        history.Undo();
        Assert.Equal(["SSM 1", "SSM 2", "SSM 3"], context.Network.Points.Select(p => p.Id));
    }
}
