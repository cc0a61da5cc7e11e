/*
 * Converts latitude and longitude text to signed decimal degrees and back. TryParse normalizes
 * typographic marks, matches one anchored pattern, and takes the sign from a leading minus or from
 * a hemisphere letter. It then checks minutes, seconds and the axis range before combining the
 * parts. DecimalDegrees and Dms format with the invariant culture, so output does not depend on
 * the current locale.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DalveDex.CRS;

/// <summary>
/// Parses and formats geographic angles (lat/long) as decimal degrees or
/// degrees-minutes-seconds, optionally with a hemisphere letter (N/S/E/W).
/// </summary>
public static partial class AngleText
{
    /// <summary>
    /// Anchored, so the whole string must match; the hemisphere letter may come first (h1) or last
    /// (h2), minutes and seconds are optional, and plain spaces can stand in for the marks, as in
    /// "40 42 46.1 N".
    /// </summary>
    [GeneratedRegex(@"^(?<h1>[NSEW])?\s*(?<sign>[+-])?\s*(?<d>\d+(?:\.\d+)?)\s*(?:[°d]|\s)?\s*(?:(?<m>\d+(?:\.\d+)?)\s*(?:'|\s)?\s*(?:(?<s>\d+(?:\.\d+)?)\s*""?)?)?\s*(?<h2>[NSEW])?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    /// <summary>
    /// Parses decimal degrees (e.g. "40.7128", "-74.0060", "33.4448N") or dms
    /// (e.g. "40°42'46.1""N", "40 42 46.1 N", "74°0'21.6''") into decimal degrees.
    /// Returns false when the text can't be parsed or is out of range.
    /// Bare north/east produces a positive value; south/west a negative value.
    /// </summary>
    public static bool TryParse(string? text, bool isLatitude, out double degrees)
    {
        degrees = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Folds look-alike degree, minute and second marks into the ones the pattern knows, and
        // turns a doubled apostrophe into a seconds quote.
        string normalized = text.Trim()
            .Replace('º', '°').Replace('’', '\'').Replace('′', '\'').Replace('″', '"')
            .Replace("''", "\"", StringComparison.Ordinal);

        var match = Pattern().Match(normalized);
        if (!match.Success) return false;

        string hemisphere = match.Groups["h1"].Success ? match.Groups["h1"].Value : match.Groups["h2"].Value;
        bool negative = match.Groups["sign"].Value == "-";

        if (hemisphere.Length > 0)
        {
            char h = char.ToUpperInvariant(hemisphere[0]);
            bool validForAxis = isLatitude ? (h == 'N' || h == 'S') : (h == 'E' || h == 'W');
            // A letter from the wrong axis, or a letter together with an explicit minus, is
            // rejected rather than guessed at.
            if (!validForAxis || negative) return false;
            negative = h == 'S' || h == 'W';
        }

        double d = double.Parse(match.Groups["d"].Value, CultureInfo.InvariantCulture);
        double m = match.Groups["m"].Success ? double.Parse(match.Groups["m"].Value, CultureInfo.InvariantCulture) : 0;
        double s = match.Groups["s"].Success ? double.Parse(match.Groups["s"].Value, CultureInfo.InvariantCulture) : 0;

        if (m >= 60 || s >= 60) return false;

        // "40°42'46.1\"N" gives 40 + 42/60 + 46.1/3600 ≈ 40.7128056. A value of exactly 90 or 180
        // still passes the range check below.
        double value = d + m / 60 + s / 3600;
        double maxExtent = isLatitude ? 90 : 180;
        if (value > maxExtent) return false;

        degrees = negative ? -value : value;
        return true;
    }

    public static string DecimalDegrees(double degrees)
        => degrees.ToString("F8", CultureInfo.InvariantCulture);

    public static string Dms(double degrees, bool isLatitude)
    {
        double abs = System.Math.Abs(degrees);
        int deg = (int)System.Math.Floor(abs);
        double minutesFull = (abs - deg) * 60;
        int min = (int)System.Math.Floor(minutesFull);
        // Rounding can reach 60 seconds. For 0.99999999, the minutes come to 59 and the seconds to
        // 59.99996, which round to 60.000; the two carries then give 1°00'00.000".
        double sec = System.Math.Round((minutesFull - min) * 60, 3);
        if (sec >= 60) { sec = 0; min++; }
        if (min >= 60) { min = 0; deg++; }

        char hemisphere = isLatitude
            ? (degrees < 0 ? 'S' : 'N')
            : (degrees < 0 ? 'W' : 'E');

        return string.Create(CultureInfo.InvariantCulture, $"{deg}°{min:00}'{sec:00.000}\"{hemisphere}");
    }
}
