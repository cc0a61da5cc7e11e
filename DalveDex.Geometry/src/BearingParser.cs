using System.Globalization;
using System.Text.RegularExpressions;

namespace DalveDex.Geometry;

/// <summary>
/// Tolerantly parses decimal degrees and DMS forms such as 125.315, 125d18'54.0" and 125°18-54.0.
/// </summary>
public static partial class BearingParser
{
    /// <summary>
    /// Tries to parse a whole-circle bearing from decimal degrees or degrees-minutes-seconds text.
    /// </summary>
    /// <param name="text">The text to parse.</param>
    /// <param name="bearing">The parsed bearing when parsing succeeds.</param>
    /// <returns><see langword="true"/> if the text represents a valid bearing; otherwise <see langword="false"/>.</returns>
    public static bool TryParse(string? text, out Bearing bearing)
    {
        // The out value is North on every failure path, so callers must check the return value and
        // not rely on the bearing.
        bearing = Bearing.North;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Prime marks, typographic apostrophes and the ordinal sign become the ASCII forms the
        // regex expects; a doubled apostrophe then stands for the seconds mark.
        var normalised = text.Trim()
            .Replace('º', '°')
            .Replace('’', '\'')
            .Replace('′', '\'')
            .Replace('″', '"')
            .Replace("''", "\"", StringComparison.Ordinal);
        // A bare number has no degree separator and fails this match, so it falls through to the
        // plain decimal parse below.
        var match = Dms().Match(normalised);

        double degrees;
        var minutes = 0d;
        var seconds = 0d;

        if (match.Success)
        {
            if (!double.TryParse(match.Groups["d"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out degrees))
            {
                return false;
            }

            if (match.Groups["m"].Success &&
                !double.TryParse(match.Groups["m"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out minutes))
            {
                return false;
            }

            if (match.Groups["s"].Success &&
                !double.TryParse(match.Groups["s"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                return false;
            }
        }
        else if (!double.TryParse(normalised, NumberStyles.Float, CultureInfo.InvariantCulture, out degrees))
        {
            return false;
        }

        // Each part must be within range on its own: 45° 60' is rejected, not normalised to 46°. A
        // bare decimal of 360 or more, or a negative one, also fails.
        if (!double.IsFinite(degrees) || degrees < 0 || degrees >= 360 ||
            minutes < 0 || minutes >= 60 ||
            seconds < 0 || seconds >= 60)
        {
            return false;
        }

        // For example, 125° 18' 54" gives 125 + 0.3 + 0.015 = 125.315.
        bearing = Bearing.FromDegrees(degrees + minutes / 60 + seconds / 3600);
        return true;
    }

    [GeneratedRegex(
        @"^(?<d>\d+(?:\.\d+)?)\s*(?:[d°]|-)\s*(?:(?<m>\d+(?:\.\d+)?)\s*(?:'|-|\s)?\s*(?:(?<s>\d+(?:\.\d+)?)\s*""?)?)?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Dms();
}
