using System.Globalization;
using DalveDex.Geometry;

namespace DalveDex.Survey;

/// <summary>
/// One interactive plotting session: the user answers prompts with absolute points or distance and bearing legs, and
/// may close, undo, accept or cancel the figure.
/// </summary>
public sealed class PlotSession
{
    /// <summary>
    /// Vertices in entry order; the first is always an absolute point, and Undo never removes it,
    /// so once started the list is never empty.
    /// </summary>
    private readonly List<Coordinate> points = new();
    private bool closed;

    /// <summary>The vertices accepted so far, in order.</summary>
    public IReadOnlyList<Coordinate> Points => points;

    /// <summary>Whether the figure has been closed by an explicit <c>C</c> answer.</summary>
    public bool IsClosed => closed;

    /// <summary>The question for the next answer, naming the expected forms.</summary>
    public string Prompt => points.Count == 0
        ? "PLOT: first point as Easting,Northing (e.g. 555672,723412), Esc to cancel"
        : "PLOT: next vertex as @distance<bearing (e.g. @22.3<40d22') or as Easting,Northing (e.g. 555694.3,723428.6), C to close, Enter to accept, U to undo, Esc to cancel";

    /// <summary>The area, in square metres, of the ring through the accepted vertices.</summary>
    public double AreaSquareMetres => Area(points);

    /// <summary>The perimeter, in metres, of the accepted vertices, closing the ring when the figure is closed.</summary>
    public double PerimeterMetres => Perimeter(points, closed);

    /// <summary>Area and perimeter together, for review and for the accept message.</summary>
    public string Summary =>
        $"Area {AreaSquareMetres.ToString("F3", CultureInfo.InvariantCulture)} sq m, perimeter {Perimeter(points, true).ToString("F3", CultureInfo.InvariantCulture)} m";

    /// <summary>
    /// Advances a coordinate by a bearing and a distance, grid north at zero and clockwise with the bearing.
    /// </summary>
    public static Coordinate Advance(Coordinate from, double distance, Bearing bearing) =>
        new(
            from.Easting + (distance * Math.Sin(bearing.Radians)),
            from.Northing + (distance * Math.Cos(bearing.Radians)));

    /// <summary>Parses an absolute vertex, two numbers separated by a comma, semicolon, tab, or blank, Easting first.</summary>
    public static bool TryParsePoint(string? text, out Coordinate point)
    {
        point = default;
        string trimmed = (text ?? string.Empty).Trim();
        // Separators are tried before blanks so "555672, 723412" splits on the comma; a single
        // part means no separator was found, so blanks are tried next.
        string[] parts = trimmed.Split([',', ';', '\t'], StringSplitOptions.TrimEntries);
        if (parts.Length == 1)
        {
            parts = trimmed.Split([' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        // Exactly two finite numbers are required; "1,2,3", "NaN,5" and "Infinity,0" are all
        // refused, and the out value stays default.
        if (parts.Length != 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double easting)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double northing)
            || !double.IsFinite(easting)
            || !double.IsFinite(northing))
        {
            return false;
        }

        point = new Coordinate(easting, northing);
        return true;
    }

    /// <summary>
    /// Parses a forward vertex as <c>@distance&lt;bearing</c>, measured from the most recently accepted vertex; the
    /// distance must be above zero.
    /// </summary>
    public static bool TryParseLeg(string? text, out double distance, out Bearing bearing)
    {
        distance = 0;
        bearing = Bearing.North;
        string trimmed = (text ?? string.Empty).Trim();
        if (!trimmed.StartsWith('@'))
        {
            return false;
        }

        // The check lessThan > 1 requires at least one character between '@' and '<', so "@<40" is
        // refused before any parse.
        int lessThan = trimmed.IndexOf('<', StringComparison.Ordinal);
        // Distance must be finite and strictly positive, so "@0<90" and "@-5<90" are refused; the
        // bearing text after '<' is left entirely to BearingParser.
        return lessThan > 1
            && double.TryParse(trimmed[1..lessThan].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out distance)
            && double.IsFinite(distance)
            && distance > 0
            && BearingParser.TryParse(trimmed[(lessThan + 1)..], out bearing);
    }

    /// <summary>
    /// Applies one answer to the session and returns the reply to show. An empty answer accepts the figure, or cancels
    /// when fewer than two points are in; absolute and relative vertices add points; <c>C</c> closes; <c>U</c> removes
    /// the last point.
    /// </summary>
    public PlotResponse Submit(string? line)
    {
        string answer = (line ?? string.Empty).Trim();
        // Once the figure is closed every further answer, including U and new vertices, just
        // finishes with the summary.
        if (closed)
        {
            return new PlotResponse(PlotOutcome.Finished, Summary);
        }

        if (answer.Length == 0)
        {
            // With one point an empty answer cancels; with two it accepts a line that has no area;
            // with three or more it reports area and perimeter.
            return points.Count < 2
                ? new PlotResponse(PlotOutcome.Cancelled, "Nothing to accept; plotting cancelled.")
                : new PlotResponse(PlotOutcome.Finished, points.Count >= 3 ? Summary : "Line accepted.");
        }

        // The first answer must be absolute, since a relative leg has no point to start from.
        if (points.Count == 0)
        {
            if (!TryParsePoint(answer, out Coordinate first))
            {
                return new PlotResponse(PlotOutcome.Rejected, "Not a point. Type Easting,Northing, e.g. 555672,723412.");
            }

            points.Add(first);
            return new PlotResponse(
                PlotOutcome.Continue,
                $"First point {first.Easting.ToString("F3", CultureInfo.InvariantCulture)},{first.Northing.ToString("F3", CultureInfo.InvariantCulture)}.");
        }

        // C and U are tested before point parsing, so these letters are never read as coordinates;
        // matching ignores case.
        if (answer.Equals("C", StringComparison.OrdinalIgnoreCase))
        {
            if (points.Count < 3)
            {
                return new PlotResponse(PlotOutcome.Rejected, "Closing needs at least three points.");
            }

            closed = true;
            return new PlotResponse(PlotOutcome.Continue, $"Closed. {Summary} Press Enter to accept.");
        }

        if (answer.Equals("U", StringComparison.OrdinalIgnoreCase))
        {
            // The first point is kept, so undo stops at one point and never empties the figure.
            if (points.Count == 1)
            {
                return new PlotResponse(PlotOutcome.Rejected, "No leg to undo.");
            }

            points.RemoveAt(points.Count - 1);
            return new PlotResponse(PlotOutcome.Continue, "Last leg undone.");
        }

        // The '@' guard sends legs to TryParseLeg, because "@22.3<40" split on blanks would not
        // parse as a point anyway, but this keeps the two forms apart.
        if (!answer.StartsWith('@') && TryParsePoint(answer, out Coordinate next))
        {
            Coordinate last = points[^1];
            // Points within a micrometre of the last are refused, so a figure never gets a zero
            // length side with no bearing.
            if (Dist(last, next) < 1e-6)
            {
                return new PlotResponse(PlotOutcome.Rejected, "That is the same place as the last point; nothing was added.");
            }

            points.Add(next);
            double length = Dist(last, next);
            // Atan2 gives the angle from north, clockwise, in -180..180; adding 360 and taking the
            // remainder maps it to 0..360, so due west (-90) becomes 270.
            Bearing bearingFromLast = Bearing.FromDegrees((Math.Atan2(next.Easting - last.Easting, next.Northing - last.Northing) * 180.0 / Math.PI + 360.0) % 360.0);
            return new PlotResponse(
                PlotOutcome.Continue,
                $"Point {next.Easting.ToString("F3", CultureInfo.InvariantCulture)},{next.Northing.ToString("F3", CultureInfo.InvariantCulture)} ({length.ToString("F3", CultureInfo.InvariantCulture)} m at {bearingFromLast.Degrees.ToString("F4", CultureInfo.InvariantCulture)} deg from the last point).");
        }

        if (!TryParseLeg(answer, out double distance, out Bearing bearing))
        {
            return new PlotResponse(
                PlotOutcome.Rejected,
                "Not a vertex. Type @distance<bearing (e.g. @22.3<40d22', distance above zero) or Easting,Northing (e.g. 555694.3,723428.6). The figure so far is unchanged.");
        }

        // The leg always starts from the latest vertex, so a leg entered after an undo starts from
        // the restored last point.
        Coordinate leg = Advance(points[^1], distance, bearing);
        points.Add(leg);
        return new PlotResponse(
            PlotOutcome.Continue,
            $"Leg {distance.ToString("F3", CultureInfo.InvariantCulture)} m at {bearing.Degrees.ToString("F4", CultureInfo.InvariantCulture)} deg to {leg.Easting.ToString("F3", CultureInfo.InvariantCulture)},{leg.Northing.ToString("F3", CultureInfo.InvariantCulture)}.");
    }

    /// <summary>
    /// Adds a picked point to an open figure; invalid positions and a repeat of the last point are refused.
    /// </summary>
    public PlotResponse AddPoint(Coordinate point)
    {
        // Picked points are refused after closing, in line with Submit, which adds nothing once
        // closed.
        if (!point.IsValid || closed)
        {
            return new PlotResponse(PlotOutcome.Rejected, "That position cannot be used.");
        }

        if (points.Count > 0 && Dist(points[^1], point) < 1e-6)
        {
            return new PlotResponse(PlotOutcome.Rejected, "That is the same place as the last point.");
        }

        points.Add(point);
        return new PlotResponse(
            PlotOutcome.Continue,
            $"Point {point.Easting.ToString("F3", CultureInfo.InvariantCulture)},{point.Northing.ToString("F3", CultureInfo.InvariantCulture)}.");
    }

    /// <summary>
    /// Cancels the session and discards every point gathered so far.
    /// </summary>
    public PlotResponse Cancel()
    {
        // Closed is reset as well, so after cancelling the session takes a new first point.
        points.Clear();
        closed = false;
        return new PlotResponse(PlotOutcome.Cancelled, "Plotting cancelled.");
    }

    /// <summary>
    /// The perimeter, in metres, of an open or closed stroke, the closing leg running from the last vertex back to the first.
    /// </summary>
    private static double Perimeter(List<Coordinate> p, bool close)
    {
        double total = 0;
        for (int i = 0; i + 1 < p.Count; i++)
        {
            total += Dist(p[i], p[i + 1]);
        }

        // The closing side is added only for a closed figure of three or more points; Summary
        // passes true so that the perimeter it reports includes that side.
        return (!close || p.Count < 3) ? total : total + Dist(p[^1], p[0]);
    }

    private static double Dist(Coordinate a, Coordinate b) => Math.Sqrt(Math.Pow(b.Easting - a.Easting, 2) + Math.Pow(b.Northing - a.Northing, 2));

    /// <summary>
    /// The unsigned area by the shoelace formula.
    /// </summary>
    private static double Area(List<Coordinate> p)
    {
        // Fewer than three points enclose nothing, so area is zero rather than an error as it is
        // in SurveyMath.
        if (p.Count < 3)
        {
            return 0;
        }

        double sum = 0;
        for (int i = 0; i < p.Count; i++)
        {
            Coordinate a = p[i];
            Coordinate b = p[(i + 1) % p.Count];
            sum += (a.Easting * b.Northing) - (b.Easting * a.Northing);
        }

        // The sign of the sum depends on winding; Abs makes the area the same either way, e.g.
        // (0,0),(4,0),(4,3) gives 12/2 = 6.
        return Math.Abs(sum) / 2.0;
    }
}
