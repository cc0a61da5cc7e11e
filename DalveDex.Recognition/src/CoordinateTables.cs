using System.Text.RegularExpressions;
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Recognition;

// Left out of the build: the record in CoordinateTableCandidate.cs is the copy the callers use (see README).
#if TABLE_COORDINATE_READINGS
/// <summary>A delimited coordinate listing and the original document rows that populate it.</summary>
public sealed class CoordinateTableCandidate
{
    /// <summary>Creates a candidate.</summary>
    public CoordinateTableCandidate(string title, ImportPage page,
        IReadOnlyList<RecognisedText> rows, ITableCoordinateReadings? readings = null)
    {
        Title = title;
        Page = page;
        Rows = rows;
        Readings = readings;
    }

    /// <summary>Display identity.</summary>
    public string Title { get; }
    /// <summary>Page from which the table came.</summary>
    public ImportPage Page { get; }
    /// <summary>Original words, not the editable table.</summary>
    public IReadOnlyList<RecognisedText> Rows { get; }
    /// <summary>Optional ordered raster readings for baseline-aware OCR correction.</summary>
    public ITableCoordinateReadings? Readings { get; }
}
#endif

/// <summary>Extracts separate documents or delimited blocks from a PDF page.</summary>
public static partial class CoordinateTables
{
    /// <summary>
    /// True when the words form a tabular header: contain no digits and carry
    /// both an easting and a northing marker.
    /// </summary>
    public static bool IsHeader(string text)
        => !text.Any(char.IsDigit) && East().IsMatch(text) && North().IsMatch(text);
    /// <summary>Removes thousands separators from decimal numbers.</summary>
    public static string NormalizeThousands(string text)
        => Thousands().Replace(text, m => m.Value.Replace(",", string.Empty, StringComparison.Ordinal));
    /// <summary>Removes axis-unit labels from header lines and thousands separators from other lines.</summary>
    public static string ParserText(string text)
        => IsHeader(text) ? AxisUnits().Replace(text, "$1")
            .Replace("Eastings", "Easting", StringComparison.OrdinalIgnoreCase)
            .Replace("Northings", "Northing", StringComparison.OrdinalIgnoreCase)
        : NormalizeThousands(text);
    /// <summary>Splits every page into coordinate table candidates.</summary>
    public static IReadOnlyList<CoordinateTableCandidate> Find(PlanFileAnalysis analysis)
    {
        var result = new List<CoordinateTableCandidate>();
        foreach (var page in analysis.Pages)
        {
            // A page without recognised words still yields a candidate, with no rows.
            if (page.Texts.Count == 0)
                result.Add(new($"Page {page.Number}: image / calibration", page, Array.Empty<RecognisedText>()));
            // Station words repeated at increasing x are side-by-side document
            // sets (pairs occur); split a full-width page into one table per set.
            else
            {
                var columns = page.Texts.Where(w => Station().IsMatch(w.Text)).Select(w => w.X)
                    .Distinct().Order().ToList();
                // A station word within 80 units right of the one before it is a drift in the same
                // set, not a set of its own.
                for (int i = columns.Count - 1; i > 0; i--) if (columns[i] - columns[i - 1] <= 80) columns.RemoveAt(i);
                // Only a page with a second station word at least 80 units further right on the
                // same line is split, so a single table whose station words drift a few units
                // never fans out into columns.
                if (columns.Count > 1 && page.Texts.Any(a => Station().IsMatch(a.Text)
                    && page.Texts.Any(b => b.X > a.X + 80 && Math.Abs(a.CentreY - b.CentreY) < Math.Max(a.Height, b.Height) && Station().IsMatch(b.Text))))
                    for (int setIndex = 0; setIndex < columns.Count; setIndex++)
                    {
                        // Each column starts 5 units left of its station word so a slightly
                        // left-shifted first cell stays in its own set; the last column runs to
                        // the page edge.
                        double left = columns[setIndex] - 5;
                        double right = setIndex + 1 < columns.Count ? columns[setIndex + 1] - 5 : double.MaxValue;
                        Emit(page.Texts.Where(w => w.X >= left && w.X < right).ToList(), $", column {setIndex + 1}");
                    }
                else Emit(page.Texts, "");
            }

            void Emit(IReadOnlyList<RecognisedText> words, string column)
            {
                var lines = PlanInterpreter.BuildLines(words);
                var starts = Enumerable.Range(0, lines.Count).Where(i => IsHeader(lines[i].Text)).ToList();
                if (starts.Count == 0)
                {
                    // Without header lines, a vertical gap over four times the average word
                    // height, never below 40, starts a new block; with an average height of 12 the
                    // threshold is 48.
                    for (int i = 1; i < lines.Count; i++)
                        if (lines[i].Y - lines[i - 1].Y > Math.Max(40, words.Select(w => w.Height).DefaultIfEmpty(10).Average() * 4)) starts.Add(i);
                    // Index 0 is added only after the gap scan so the first block always covers
                    // the words above the first gap.
                    starts.Insert(0, 0);
                }
                for (int s = 0; s < starts.Count; s++)
                {
                    // Bounds sit 1 unit above each start line and compare word centres, so the
                    // start line lands in its own block, not the previous one.
                    double top = s == 0 ? double.MinValue : lines[starts[s]].Y - 1;
                    double bottom = s + 1 < starts.Count ? lines[starts[s + 1]].Y - 1 : double.MaxValue;
                    var rows = words.Where(w => w.CentreY >= top && w.CentreY < bottom).ToArray();
                    // Empty blocks are dropped, so table numbers in titles can skip values.
                    if (rows.Length != 0)
                    {
                        // Gap-based blocks have no header text, so they get a generic title.
                        string head = lines.Count > starts[s] && IsHeader(lines[starts[s]].Text) ? lines[starts[s]].Text : "document block";
                        result.Add(new($"Page {page.Number}{column}, table {s + 1}: {head}", page, rows));
                    }
                }
            }
        }
        return result;
    }

    [GeneratedRegex(@"\b(eastings?|E|X)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex East();
    [GeneratedRegex(@"\b(northings?|N|Y)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex North();
    [GeneratedRegex(@"^(station|beacon|point|point number)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Station();
    [GeneratedRegex(@"\b(eastings?|northings?|X|Y|E|N)\s*[\(\[][^)\]]*[\)\]]",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AxisUnits();
    /// <summary>
    /// Matches only grouped numbers that carry a decimal part and are not inside a longer number,
    /// so "1,234,567.89" becomes "1234567.89" while "12,345" is left alone.
    /// </summary>
    [GeneratedRegex(@"(?<![\d.,])[-+]?\d{1,3}(?:,\d{3})+\.\d+(?![\d.,])", RegexOptions.CultureInvariant)]
    private static partial Regex Thousands();
}
