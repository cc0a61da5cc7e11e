/*
 * Rewrites an OCR line in a fixed order: point-name suffixes, then northing and easting unit
 * marks, then degree-minute bearings. Each pass works on the output of the one before it.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DalveDex.Recognition;

/// <summary>
/// Corrects traverse-reading errors inside OCR lines before parsing.
/// Point names and axis marks use unique single wrong glyphs; bearing
/// markers are corrected structurally.
/// </summary>
public static partial class OcrSurveyText
{
    /// <summary>Cleans ambiguous traverse glyphs in <paramref name="text"/>.</summary>
    public static string Clean(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A final O after a known prefix becomes 0, and any of I, i, L, l or | becomes 1, so "PTO"
        // gives "PT0" and "BCNl" gives "BCN1". The lookahead leaves "PTO5" unchanged.
        string result = PointNameRx().Replace(text, m => m.Groups["p"].Value.ToUpperInvariant()
            + (m.Groups["d"].Value == "O" ? "0" : "1"));
        // Any spacing after the digit is dropped, so "12 rnN" becomes "12mN".
        result = NorthingMarkRx().Replace(result, "mN");
        result = EastingMarkRx().Replace(result, "mE");
        return DegreeRx().Replace(result, DegreeFix);
    }

    private static string DegreeFix(Match m)
    {
        string deg = m.Groups["d"].Value, glyph = m.Groups["g"].Value;
        bool quadrant = m.Groups["q"].Success;
        string minutes = m.Groups["m"].Value, tick = m.Groups["k"].Value;
        string letter = m.Groups["q"].Value;
        if (glyph == "°") return m.Value;
        string digits;
        // A glyph other than 0 between the degrees and the minutes stands for a misread degree
        // sign, so the degree digits are kept.
        if (glyph.Length > 0 && deg.Length > 0 && glyph != "0") digits = deg;
        else if (glyph.Length == 0 || glyph == "0")
        {
            string joined = deg + glyph;
            int maximum = quadrant ? 90 : 360;
            // A degree sign read as a trailing zero pushes the value past its range, so the zero
            // is dropped: "N 450 30'" has 450 above 90, which gives "N 45° 30'".
            digits = int.TryParse(joined, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int value) && value > maximum && joined.EndsWith('0') && joined.Length > 1
                ? joined[..^1] : joined;
        }
        else digits = deg;
        return $"{letter}{digits}° {minutes}{tick}";
    }

    [GeneratedRegex(@"\b(?<p>PT|PB|BCN|BP|SC|CP)(?<d>[IiLl|O])(?=\W|$)",
        RegexOptions.CultureInvariant)]
    private static partial Regex PointNameRx();

    [GeneratedRegex(@"(?<=\d)\s*(?:rn|m|M)[nN]\b", RegexOptions.CultureInvariant)]
    private static partial Regex NorthingMarkRx();

    [GeneratedRegex(@"(?<=\d)\s*(?:rn|m|M)[eE]\b", RegexOptions.CultureInvariant)]
    private static partial Regex EastingMarkRx();

    [GeneratedRegex(@"(?<q>(?<=[NS]\s?))?(?<![\d.])(?<d>\d{1,4})(?<g>[°ºoO*˚])?\s*(?<m>\d{1,2})(?<k>\s*['’′`´])",
        RegexOptions.CultureInvariant)]
    private static partial Regex DegreeRx();
}
