using System.Text;

namespace DalveDex.Data.Import;

/// <summary>
/// A row of a delimited text file: its fields, and where in the file it came from.
/// </summary>
public sealed record TextRow(int LineNumber, IReadOnlyList<string> Fields);

/// <summary>
/// Reads comma or tab delimited survey text into rows for import mapping.
/// </summary>
public static class DelimitedTextReader
{
    private static readonly char[] Candidates = [',', ';', '\t', '|'];

    /// <summary>Reads a file, returning its rows and the delimiter that was used.</summary>
    /// <param name="path">The file to read.</param>
    /// <param name="delimiter">
    /// The delimiter, or <see langword="null"/> to detect it from the file's own lines.
    /// </param>
    /// <param name="maximumRows">
    /// How many non-empty rows to read, to inspect a large file without loading all of it.
    /// </param>
    public static (IReadOnlyList<TextRow> Rows, char Delimiter) ReadFile(
        string path, char? delimiter = null, int? maximumRows = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // ReadAllLines splits on CR, LF and CR LF and keeps blank lines, so row line numbers match
        // the file.
        string[] lines = System.IO.File.ReadAllLines(path, Encoding.UTF8);
        char used = delimiter ?? DetectDelimiter(lines);
        return (Parse(lines, used, maximumRows), used);
    }

    /// <summary>Reads delimited text held in memory, returning its rows and the delimiter used.</summary>
    /// <inheritdoc cref="ReadFile" path="/param[@name='delimiter'] | /param[@name='maximumRows']" />
    public static (IReadOnlyList<TextRow> Rows, char Delimiter) ReadText(
        string text, char? delimiter = null, int? maximumRows = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Unlike ReadFile, blank lines are removed here, so TextRow line numbers count only
        // non-blank lines.
        string[] lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        char used = delimiter ?? DetectDelimiter(lines);
        return (Parse(lines, used, maximumRows), used);
    }

    /// <summary>
    /// Chooses the likeliest delimiter by how consistently each candidate splits the leading lines.
    /// </summary>
    public static char DetectDelimiter(IReadOnlyList<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        List<string> sample = [.. lines.Where(l => !string.IsNullOrWhiteSpace(l)).Take(20)];
        // Empty input falls back to a comma.
        if (sample.Count == 0) return ',';

        char best = ' ';
        int bestScore = 0;
        foreach (char candidate in Candidates)
        {
            List<int> counts = [.. sample.Select(line => SplitLine(line, candidate).Count)];
            // A delimiter only counts when it actually separates something on at least one line.
            if (counts.Max() < 2) continue;
            int perfect = counts.Count(c => c == counts[0]);
            // Agreement with the first line outweighs field count: each line matching the first is
            // worth 100, and the first line's field count only breaks ties. Ties between equal
            // scores keep the earlier candidate in Candidates order.
            int score = perfect * 100 + counts[0];
            if (score > bestScore) { bestScore = score; best = candidate; }
        }

        return best;
    }

    /// <summary>Splits one line, keeping quoted fields intact and trimming surrounding whitespace.</summary>
    public static IReadOnlyList<string> SplitLine(string line, char delimiter)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Space delimiting splits on any run of whitespace and does not honour quotes.
        if (delimiter == ' ') return line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        var fields = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // Inside quotes a doubled quote is a literal quote, and delimiters are kept as
                    // text.
                    if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                    else quoted = false;
                }
                else current.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == delimiter) { fields.Add(current.ToString().Trim()); current.Clear(); }
            else current.Append(c);
        }

        // The last field is always added, so a line gives one more field than it has delimiters,
        // and a trailing delimiter gives an empty last field.
        fields.Add(current.ToString().Trim());
        return fields;
    }

    private static List<TextRow> Parse(string[] lines, char delimiter, int? maximumRows)
    {
        var rows = new List<TextRow>();
        for (int i = 0; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;

            rows.Add(new TextRow(i + 1, SplitLine(lines[i], delimiter)));
            // The cap counts only non-blank rows; a cap of zero or less still returns the first
            // row.
            if (maximumRows is { } cap && rows.Count >= cap) break;
        }

        return rows;
    }
}
