/*
 * Tests for PlotSession. It takes typed answers one at a time: "E,N" or "E N" points,
 * "@distance<bearing" legs from the last point, "C" to close, "U" to undo, and a blank answer to
 * finish or cancel. A refused answer leaves the points as they were.
 */
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Tests.Survey;

public class PlotSessionTests
{
    [Fact]
    public void Typed_points_and_legs_plot_a_closed_figure()
    {
        var session = new PlotSession();

        Assert.Equal(PlotOutcome.Continue, session.Submit("1000,2000").Outcome);
        Assert.Equal(PlotOutcome.Continue, session.Submit("@10<90").Outcome);
        // From (1000,2000), the first leg goes east to (1010,2000) and this one goes south to
        // (1010,1990), the third point; degrees and minutes are accepted.
        Assert.Equal(PlotOutcome.Continue, session.Submit("@10<180d00'").Outcome);
        Assert.Equal(PlotOutcome.Continue, session.Submit("1000 1990").Outcome);
        Assert.Equal(PlotOutcome.Continue, session.Submit("c").Outcome);
        // A blank answer after closing finishes and reports the 10 m square.
        var done = session.Submit("");

        Assert.Equal(PlotOutcome.Finished, done.Outcome);
        Assert.Equal("Area 100.000 sq m, perimeter 40.000 m", done.Message);
        Assert.Equal(new Coordinate(1010, 1990), session.Points[2]);
        Assert.True(session.IsClosed);
    }

    [Fact]
    public void Answers_that_cannot_be_plotted_are_refused_and_leave_the_figure_as_it_was()
    {
        var session = new PlotSession();
        // A leg cannot be plotted before any point exists.
        Assert.Equal(PlotOutcome.Rejected, session.Submit("@10<90").Outcome);

        session.Submit("0,0");
        // Undo is refused while only one point exists, as are a repeated point, a zero-length leg
        // and bearing 360.
        Assert.Equal(PlotOutcome.Rejected, session.Submit("U").Outcome);
        Assert.Equal(PlotOutcome.Rejected, session.Submit("0,0").Outcome);
        Assert.Equal(PlotOutcome.Rejected, session.Submit("@0<90").Outcome);
        Assert.Equal(PlotOutcome.Rejected, session.Submit("@5<360").Outcome);
        session.Submit("@5<0");
        // Closing with only two points is refused.
        Assert.Equal(PlotOutcome.Rejected, session.Submit("C").Outcome);
        Assert.Equal(2, session.Points.Count);

        Assert.Equal(PlotOutcome.Continue, session.Submit("u").Outcome);
        Assert.Single(session.Points);
        // A blank answer on an open figure cancels.
        Assert.Equal(PlotOutcome.Cancelled, session.Submit(" ").Outcome);
    }
}
