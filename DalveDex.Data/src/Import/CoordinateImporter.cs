using DalveDex.Data.Validation;
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Data.Import;

/// <summary>The outcome of reading and checking a coordinate file.</summary>
/// <param name="Path">Where the file came from.</param>
/// <param name="Delimiter">The column separator that was used.</param>
/// <param name="Headers">Column names. When the file has no header row these are "Column 1", "Column 2", and so on.</param>
/// <param name="Rows">The first fifty data rows, for the preview grid.</param>
/// <param name="Mapping">The proposed column roles, which the user can change before importing.</param>
/// <param name="TotalRows">How many data rows the file holds in all, so the preview can say so.</param>
public sealed record ImportPreview(
    string Path,
    char Delimiter,
    IReadOnlyList<string> Headers,
    IReadOnlyList<TextRow> Rows,
    ColumnMapping Mapping,
    int TotalRows);

/// <summary>The points read from a coordinate file together with what checking found.</summary>
/// <param name="Points">The imported survey points, in file order.</param>
/// <param name="Report">The problems found while reading rows, followed by the validator's findings.</param>
public sealed record ImportResult(
    IReadOnlyList<SurveyPoint> Points,
    ValidationReport Report);

/// <summary>Reads survey coordinates out of a delimited text file.</summary>
/// <remarks>
/// Everything here is pure file work: no map-server request, no printer, no Windows API.
/// Reading happens in three separable steps: <see cref="Preview"/> opens the file and proposes
/// how its columns are arranged, the user confirms or corrects that arrangement, and
/// <see cref="Import"/> turns the full file into points.
/// </remarks>
public static class CoordinateImporter
{
    /// <summary>How many leading rows the preview grid shows.</summary>
    public const int PreviewRowCount = 50;

    /// <summary>Reads a file and proposes how its columns are arranged.</summary>
    /// <param name="path">The file to read.</param>
    /// <param name="delimiter">The separator, or <see langword="null"/> to detect it from the file.</param>
    /// <remarks>
    /// The first row is assumed to be a header only when fewer than two of its fields are numbers.
    /// That decision is recorded in the mapping rather than hidden, so the preview can
    /// show it and the user can overturn a wrong guess.
    /// </remarks>
    public static ImportPreview Preview(string path, char? delimiter = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var (allRows, detectedDelimiter) = DelimitedTextReader.ReadFile(path, delimiter);
        if (allRows.Count == 0)
            throw new InvalidDataException("The file has no rows to import.");

        var hasHeader = LooksLikeHeader(allRows[0]);
        IReadOnlyList<string> headers = hasHeader
            ? allRows[0].Fields
            : [.. Enumerable.Range(1, allRows[0].Fields.Count).Select(i => $"Column {i}")];

        var mapping = hasHeader
            ? ColumnMapping.Propose(allRows[0].Fields)
            : ColumnMapping.ProposeByPosition(allRows[0].Fields.Count);

        if (hasHeader && !mapping.IsComplete)
        {
            // Recognised names proposed nothing. Do not leave the preview blank and the import
            // button disabled: arrange by position while still treating the first row as a header.
            var reshaped = ColumnMapping.ProposeByPosition(allRows[0].Fields.Count);
            // ProposeByPosition is meant for files without a header, so the header flag has to be
            // restored; otherwise Import would read the name row as data and report it as bad
            // numbers.
            reshaped.HasHeaderRow = true;
            mapping = reshaped;
        }

        // TotalRows counts data rows only, so a header row is not included in the figure the
        // preview shows.
        IReadOnlyList<TextRow> dataRows = hasHeader ? [.. allRows.Skip(1)] : allRows;

        return new ImportPreview(
            path,
            detectedDelimiter,
            headers,
            [.. dataRows.Take(PreviewRowCount)],
            mapping,
            dataRows.Count);
    }

    /// <summary>Reads the file again and turns every row into a survey point.</summary>
    /// <param name="path">The file to read.</param>
    /// <param name="mapping">The confirmed column roles; it must be <see cref="ColumnMapping.IsComplete"/>.</param>
    /// <param name="delimiter">The separator.</param>
    /// <param name="kind">What the new points are.</param>
    /// <exception cref="System.InvalidOperationException"><paramref name="mapping"/> is not complete.</exception>
    public static ImportResult Import(
        string path,
        ColumnMapping mapping,
        char delimiter,
        SurveyPointKind kind = SurveyPointKind.Boundary)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(mapping);

        var (rows, _) = DelimitedTextReader.ReadFile(path, delimiter);
        return ImportRows(rows, mapping, kind);
    }

    /// <summary>Builds survey points and a validation report from already-read rows.</summary>
    /// <remarks>
    /// A row that cannot be read is reported rather than thrown: one bad line in a two-thousand-row
    /// geodetic export should not discard the other 1999. Points that can be read are then
    /// validated against one another.
    /// </remarks>
    /// <exception cref="System.InvalidOperationException"><paramref name="mapping"/> is not complete.</exception>
    public static ImportResult ImportRows(
        IReadOnlyList<TextRow> rows,
        ColumnMapping mapping,
        SurveyPointKind kind = SurveyPointKind.Boundary)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(mapping);
        if (!mapping.IsComplete)
            throw new InvalidOperationException(mapping.DescribeGap() ?? "The column mapping is incomplete.");

        // IsComplete has been checked above, so easting and northing are assumed to be mapped and
        // the null-forgiving Value is taken.
        var eastingColumn = mapping.IndexOf(ColumnRole.Easting)!.Value;
        var northingColumn = mapping.IndexOf(ColumnRole.Northing)!.Value;
        var idColumn = mapping.IndexOf(ColumnRole.PointId);
        var zColumn = mapping.IndexOf(ColumnRole.Elevation);
        var descriptionColumn = mapping.IndexOf(ColumnRole.Description);

        var points = new List<SurveyPoint>();
        var rowNumbers = new List<int>();
        var problems = new List<ValidationIssue>();
        var fallback = 0;

        // The rows passed in still include the header line, so skipping depends on the flag the
        // user confirmed, not on the guess made during preview.
        var firstDataRow = mapping.HasHeaderRow ? 1 : 0;
        foreach (var row in rows.Skip(firstDataRow))
        {
            // A row too short for either coordinate column is reported once as a column-count
            // problem, before any number is parsed.
            if (!TryField(row, eastingColumn, out var eastingText) || !TryField(row, northingColumn, out var northingText))
            {
                problems.Add(new ValidationIssue(
                    IssueSeverity.Error,
                    "This row does not have as many columns as the rest of the file.",
                    row.LineNumber));
                continue;
            }

            if (!TryParseNumber(eastingText, out var x))
            {
                problems.Add(new ValidationIssue(
                    IssueSeverity.Error,
                    $"'{eastingText}' is not a number that can be read as an easting.",
                    row.LineNumber));
                continue;
            }

            if (!TryParseNumber(northingText, out var y))
            {
                problems.Add(new ValidationIssue(
                    IssueSeverity.Error,
                    $"'{northingText}' is not a number that can be read as a northing.",
                    row.LineNumber));
                continue;
            }

            double? z = null;
            if (zColumn is { } zIndex
                && TryField(row, zIndex, out var zText)
                && !string.IsNullOrWhiteSpace(zText))
            {
                // A bad elevation only drops the elevation and still imports the point, unlike a
                // bad easting or northing, which drops the row.
                if (TryParseNumber(zText, out var zValue)) z = zValue;
                else problems.Add(new ValidationIssue(
                    IssueSeverity.Warning,
                    $"'{zText}' is not a number, so this point is imported without an elevation.",
                    row.LineNumber));
            }

            var id = idColumn is { } idIndex
                     && TryField(row, idIndex, out var idText)
                     && !string.IsNullOrWhiteSpace(idText)
                ? idText
                : $"P{++fallback}";

            var description = descriptionColumn is { } descriptionIndex
                              && TryField(row, descriptionIndex, out var descriptionText)
                              && !string.IsNullOrWhiteSpace(descriptionText)
                ? descriptionText
                : null;

            points.Add(new SurveyPoint(id, new Coordinate(x, y, z), kind, description));
            // Kept alongside points with matching indexes so the validator can point each finding
            // back at its file line.
            rowNumbers.Add(row.LineNumber);
        }

        // Only rows that produced a point are validated against one another; skipped rows appear
        // in the report from problems alone.
        var validated = SurveyDataValidator.Validate(points, rowNumbers);
        return new ImportResult(
            points,
            new ValidationReport([.. problems, .. validated.Issues]));
    }

    /// <summary>Reads a number the way the machines that produced geodetic exports write them.</summary>
    /// <remarks>
    /// North American and continental files disagree about the decimal separator: <c>7654321.428</c>
    /// and <c>7654321,428</c> are the same measurement. Both are accepted. A number containing
    /// both a point and a comma, or more than one comma, is thousands grouping
    /// (<c>7,654,321.428</c>) and is refused: silently dropping the comma would move the point
    /// by orders of magnitude.
    /// </remarks>
    public static bool TryParseNumber(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var trimmed = text.Trim();

        // Invariant culture is tried first so "7654321.428" reads the same on every machine; the
        // current culture then catches files written in the user's own locale.
        if (double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value)
            || double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out value))
        {
            // A value such as "1e400" parses to infinity and is refused here rather than falling
            // through to the comma handling.
            return double.IsFinite(value);
        }

        var commas = trimmed.Count(c => c == ',');
        // Exactly one comma and no point is the only shape treated as a decimal comma; "1,234,567"
        // or "7,654,321.428" stop here instead of shifting the value.
        if (commas != 1 || trimmed.Contains('.', StringComparison.Ordinal))
            return false;

        if (double.TryParse(trimmed.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            return double.IsFinite(value);
        }

        return false;
    }

    /// <summary>
    /// Whether a row reads as column names rather than as data: fewer than two of its fields are
    /// numbers. A row of numbers cannot be a header; a row of words usually is one.
    /// </summary>
    public static bool LooksLikeHeader(TextRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // With fewer than two numeric fields a row counts as a header; for example "P1,Road" has
        // none, while "P1,7654321.4,1234567.8" has two and is data.
        return row.Fields.Count(f => TryParseNumber(f, out _)) < 2;
    }

    // A row may be shorter than the columns the mapping refers to; that is reported for the
    // row rather than treated as a failed import.
    private static bool TryField(TextRow row, int index, out string value)
    {
        // An index outside the row yields an empty string and false, so callers decide whether a
        // missing field is an error or simply absent.
        if (index >= 0 && index < row.Fields.Count)
        {
            value = row.Fields[index];
            return true;
        }

        value = string.Empty;
        return false;
    }
}
