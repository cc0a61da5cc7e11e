using System.Globalization;
using System.Text.RegularExpressions;
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Data.Import;

/// <summary>
/// The outcome of reading rough coordinate text: the parsed rows plus anything a person should
/// check before the survey becomes trustworthy.
/// </summary>
public sealed record TextParseResult(
    IReadOnlyList<TextCoordinateRecord> Records,
    int IgnoredLineCount,
    string? ColumnOrderNote)
{
    public const string UncertainMessage = "Some coordinate values could not be confidently interpreted.";

    /// <summary>Whether any row needs a person to look at it first.</summary>
    public bool HasUncertain => Records.Any(r => r.Status is TextRecordStatus.Uncertain);

    /// <summary>Whether the survey ends by coming back to where it started.</summary>
    public bool ClosingPointDetected => CoordinateTextParser.RepeatsFirst(
        [.. Records.Where(r => r.IncludedByDefault)]);
}

/// <summary>
/// Reads rough coordinate text into survey points.
/// </summary>
/// <remarks>
/// <para>
/// The input is the way people actually write coordinates down: a notebook photographed, a
/// message dictated, a spreadsheet cell copied. Every line holds an easting, a northing, and
/// sometimes an elevation, separated by spaces, commas, tabs, or written as
/// <c>E=…, N=…, H=…</c>. The point name, when there is one, is the nearest name-shaped token
/// to the left of the numbers, so <c>"Pt 1  356890.12 6374210.88 512.40"</c> works as written.
/// </para>
/// <para>
/// Where what a line says cannot be settled — numbers split apart by text, more numbers than a
/// point can hold, a point sitting 50 km from the rest — the row is kept but marked
/// <see cref="TextRecordStatus.Uncertain"/> with the reason, and
/// <see cref="TextParseResult.HasUncertain"/> warns the import. It is never guessed into
/// survey control.
/// </para>
/// </remarks>
public static partial class CoordinateTextParser
{
    /// <summary>A point further than this from the rest is flagged rather than imported quietly.</summary>
    public const double OutlierDistance = 50_000;

    private static readonly HashSet<string> FillerWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "int", "at", "point", "pt", "vertex", "coord", "coords", "coordinates",
        "station", "stn", "is", "of",
    };

    /// <summary>Reads rough coordinate text and reports what it could not settle.</summary>
    /// <param name="text">The text to read.</param>
    public static TextParseResult Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var records = new List<TextCoordinateRecord>();
        int ignored = 0;
        bool northingFirstInHeader = false;
        string? columnNote = null;

        // CR LF and lone CR are both folded to LF so each record's line number is its 1-based
        // position in the text whatever the line endings, and blank lines still count towards that
        // number.
        string[] lines = text.Replace("\r\n", "\n")
            .Replace('\r', '\n').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string raw = lines[i];
            // The byte order mark is trimmed after whitespace, so a first line beginning with one
            // still reads as data or a heading.
            string line = raw.Trim().Trim('\uFEFF');
            if (line.Length == 0) { ignored++; continue; }

            // Labelled reading comes first: a line like "E=356890 N=6374210" would otherwise be
            // split into tokens such as "E=356890" that are not numbers.
            TextCoordinateRecord? labelled = TryLabelled(line, i + 1, raw);
            if (labelled is not null) { records.Add(labelled); continue; }

            string[] tokens = Tokens(line);
            List<int> numeric = [.. Enumerable.Range(0, tokens.Length).Where(t => IsNumber(tokens[t]))];

            if (numeric.Count == 0)
            {
                // A heading only sets the order when it names both an easting and a northing
                // column; it then applies to every unlabelled row below it until another such
                // heading appears.
                if (HeaderOrder(tokens) is { } northingFirst)
                {
                    northingFirstInHeader = northingFirst;
                    columnNote = northingFirst
                        ? "A heading lists northing before easting, so unlabelled rows were read as northing, easting."
                        : null;
                }
                ignored++;
                continue;
            }

            if (numeric.Count == 1)
            {
                // A lone number belongs to no point: a stray elevation, a count, a chainage.
                ignored++;
                continue;
            }

            records.Add(Unlabelled(tokens, numeric, i + 1, raw, northingFirstInHeader));
        }

        // Outliers are judged only after every line is read, because the median needs the whole
        // survey.
        return new TextParseResult(FlagOutliers(records), ignored, columnNote);
    }

    /// <summary>
    /// Whether the last point is the first one again — a boundary that comes back to where it began.
    /// </summary>
    public static bool RepeatsFirst(IReadOnlyList<TextCoordinateRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // Two points cannot make a closed figure, so a two-point repeat is never treated as
        // closure.
        if (records.Count < 3) return false;
        TextCoordinateRecord first = records[0];
        TextCoordinateRecord last = records[^1];
        // Exact equality only: a closing point written with different rounding, say 356890.1
        // against 356890.12, is not a repeat.
        return first.X == last.X && first.Y == last.Y;
    }

    /// <summary>Converts parsed rows into survey points ready to store or survey.</summary>
    /// <param name="records">The parsed rows.</param>
    /// <param name="treatRepeatAsClosure">
    /// Drop a final point that exactly repeats the first, which is normal for a closed boundary.
    /// </param>
    public static IReadOnlyList<SurveyPoint> ToSurveyPoints(
        IReadOnlyList<TextCoordinateRecord> records, bool treatRepeatAsClosure)
    {
        ArgumentNullException.ThrowIfNull(records);

        // Uncertain rows carrying both X and Y, such as flagged outliers, still become points
        // here; only rows missing a coordinate are left out.
        var included = records.Where(r => r.X is not null && r.Y is not null).ToList();
        if (treatRepeatAsClosure && RepeatsFirst(included))
        {
            included.RemoveAt(included.Count - 1);
        }

        // Generated names are at least two digits wide and as wide as the count, so 9 points give
        // P01 to P09 and 120 points give P001 to P120, which sort in order as text.
        int padding = Math.Max(2, included.Count.ToString(CultureInfo.InvariantCulture).Length);
        var result = new List<SurveyPoint>(included.Count);
        for (int i = 0; i < included.Count; i++)
        {
            TextCoordinateRecord record = included[i];
            // Numbering follows position among the kept rows, so a row without a name takes the
            // number of its place, not of its source line.
            string id = string.IsNullOrWhiteSpace(record.Id)
                ? "P" + (i + 1).ToString(CultureInfo.InvariantCulture).PadLeft(padding, '0')
                : record.Id.Trim();
            result.Add(new SurveyPoint(
                id,
                new Coordinate(record.X!.Value, record.Y!.Value, record.Z),
                SurveyPointKind.Boundary,
                null));
        }

        return result;
    }

    /// <summary>
    /// A coordinate written with a label — <c>E=356890.12</c>, <c>Easting: 6374210.88</c>,
    /// <c>H=512.4</c>. Returns <see langword="null"/> when the line has no labels at all, so
    /// that plain numeric lines go on to the unlabelled reading.
    /// </summary>
    private static TextCoordinateRecord? TryLabelled(string line, int number, string raw)
    {
        MatchCollection matches = LabelPattern().Matches(line);
        if (matches.Count == 0) return null;

        double? x = null, y = null, z = null;
        var duplicates = new List<string>();
        foreach (Match match in matches)
        {
            // The value group only holds an optionally signed run of digits with an optional
            // decimal part, so this parse cannot throw.
            double value = double.Parse(match.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            string key = match.Groups["key"].Value.ToUpperInvariant();
            // The check is made before assigning, so a repeated label keeps the last value and is
            // reported rather than rejected.
            bool seen = key switch
            {
                "X" or "E" or "EASTING" => x is not null,
                "Y" or "N" or "NORTHING" => y is not null,
                _ => z is not null,
            };
            switch (key)
            {
                case "X" or "E" or "EASTING": x = value; break;
                case "Y" or "N" or "NORTHING": y = value; break;
                // Any key that is not X/E/easting or Y/N/northing is an elevation (Z, H, height,
                // elev, elevation).
                default: z = value; break;
            }
            if (seen) duplicates.Add(match.Groups["key"].Value + " appears twice");
        }

        if (x is null || y is null)
        {
            return new TextCoordinateRecord(number, raw, Id: null, x, y, z,
                TextRecordStatus.Uncertain,
                x is not null ? "Only an X/easting value was found." : y is not null ? "Only a Y/northing value was found." : "No X or Y value was found.");
        }

        // A name, when there is one, sits left of the first label: "Pt 1  E=356890  N=6374210".
        string? id = Tokens(line[..matches[0].Index]).LastOrDefault(t =>
            (!FillerWords.Contains(t) && !IsNumber(t) && IdPattern().IsMatch(t)) || IsSmallInteger(t));

        // A line with a repeated label is still imported, but marked Changed so the dropped value
        // is visible.
        TextRecordStatus status = duplicates.Count > 0 ? TextRecordStatus.Changed : TextRecordStatus.Valid;
        return new TextCoordinateRecord(number, raw, id, x, y, z, status, string.Join("; ", duplicates));
    }

    /// <summary>
    /// A row with bare numbers and no labels. Which is which follows the column heading when
    /// there was one earlier, and easting before northing otherwise.
    /// </summary>
    private static TextCoordinateRecord Unlabelled(
        string[] tokens, List<int> numeric, int number, string raw, bool northingFirst)
    {
        // The numbers must run together; a number on its own further along is not a coordinate.
        int first = numeric[0];
        // Only the first unbroken run of numeric tokens is used; numbers after a word are ignored
        // unless no run of two exists.
        int run = 1;
        while (run < numeric.Count && numeric[run] == first + run) run++;

        string? id = null;
        if (first > 0)
        {
            string prior = tokens[first - 1];
            // The name is the single token right before the numbers; filler words like "pt" do not
            // count, so "Pt 1 356890 6374210" takes "1" as the number run start.
            id = !FillerWords.Contains(prior) && IdPattern().IsMatch(prior) ? prior : null;
        }

        double[] values = Enumerable.Range(first, run).Select(t => ParseNumber(tokens[t])).ToArray();

        if (run < 2)
        {
            return Uncertain(number, raw, id, "Numbers are separated by text, so which are the coordinates is unclear.");
        }

        // With three or more numbers and no name, a leading small integer followed by a large one
        // is read as a point number: "7 356890.12 6374210.88" gives name "7". A run like "1 2 3"
        // is left as coordinates.
        if (id is null && run >= 3 && IsSmallInteger(tokens[first]) && !IsSmallInteger(tokens[first + 1]))
        {
            id = tokens[first];
            values = values[1..];
        }

        double x, y;
        double? z = null;
        TextRecordStatus status = TextRecordStatus.Valid;
        string note = string.Empty;

        switch (values.Length)
        {
            case 2:
                (x, y) = northingFirst ? (values[1], values[0]) : (values[0], values[1]);
                break;
            case 3:
                (x, y, z) = northingFirst
                    ? (values[1], values[0], values[2])
                    : (values[0], values[1], values[2]);
                break;
            // Four or more numbers cannot be split into X, Y and an optional Z without guessing.
            default:
                return Uncertain(number, raw, id,
                    $"{values.Length} numbers on one line; which are the coordinates cannot be told.");
        }

        return new TextCoordinateRecord(number, raw, id, x, y, z, status, note);
    }

    private static TextCoordinateRecord Uncertain(int number, string raw, string? id, string why) =>
        new(number, raw, id, null, null, null, TextRecordStatus.Uncertain, why);

    /// <summary>Flags points far from the rest of the survey, keeping the rest as they were.</summary>
    private static List<TextCoordinateRecord> FlagOutliers(List<TextCoordinateRecord> records)
    {
        var included = records.Where(r => r.IncludedByDefault).ToList();
        // With fewer than three points a median does not single out a stray one, so nothing is
        // flagged.
        if (included.Count < 3) return records;

        double medianX = Median(included.Select(r => r.X!.Value));
        double medianY = Median(included.Select(r => r.Y!.Value));

        return records.Select(r =>
        {
            if (!r.IncludedByDefault) return r;
            // Distance is measured from the separate medians of X and Y, which one far point
            // cannot drag the way a mean would.
            double distance = double.Hypot(r.X!.Value - medianX, r.Y!.Value - medianY);
            // Written as a negated comparison so a NaN distance leaves the row unflagged.
            return !(distance > OutlierDistance)
                ? r
                : r with
                {
                    Status = TextRecordStatus.Uncertain,
                    Message = "This point is more than 50 km from the rest of the survey. Check it before importing.",
                };
        }).ToList();
    }

    private static double Median(IEnumerable<double> values)
    {
        double[] ordered = [.. values.Order()];
        return ordered.Length % 2 == 1
            ? ordered[ordered.Length / 2]
            : (ordered[ordered.Length / 2 - 1] + ordered[ordered.Length / 2]) / 2;
    }

    private static bool? HeaderOrder(string[] tokens)
    {
        int x = Array.FindIndex(tokens, t => t.Equals("easting", StringComparison.OrdinalIgnoreCase) ||
                                             t.Equals("E", StringComparison.OrdinalIgnoreCase) ||
                                             t.Equals("X", StringComparison.OrdinalIgnoreCase));
        int y = Array.FindIndex(tokens, t => t.Equals("northing", StringComparison.OrdinalIgnoreCase) ||
                                             t.Equals("N", StringComparison.OrdinalIgnoreCase) ||
                                             t.Equals("Y", StringComparison.OrdinalIgnoreCase));
        // Null when either column name is missing; true when northing comes first.
        return x < 0 || y < 0 ? null : y < x;
    }

    private static string[] Tokens(string line) =>
        line.Split([' ', '\t', ',', ';', '|'], StringSplitOptions.RemoveEmptyEntries);

    private static bool IsNumber(string token) =>
        double.TryParse(token, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out _) && token.Any(char.IsDigit);

    private static bool IsSmallInteger(string token) =>
        int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out int value) && value < 100000;

    private static double ParseNumber(string token) =>
        double.Parse(token, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);

    /// <summary>
    /// The look-behind stops labels inside words, such as the "n" of "Station=", and the look-ahead
    /// stops a partial match of a number like "1.2.3".
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z])(?<key>easting|northing|elevation|elev|height|[XYZENH])\s*[=:]\s*(?<value>[-+]?\d+(?:\.\d+)?)(?![\d.])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LabelPattern();

    [GeneratedRegex(@"^[A-Za-z]{0,6}[-_/]?\d+[A-Za-z]?$|^[A-Za-z]+\d*[A-Za-z]*$", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();
}
