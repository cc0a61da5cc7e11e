/*
 * Finds a place name written before a local government phrase or its abbreviation.
 */
namespace DalveDex.Recognition.Council;

using System.Text.RegularExpressions;

public sealed partial class PdfFootprintMiner
{
    /// <summary>
    /// Group v holds the name; the misspelling "goverment" and forms such as "LGA" or "L.G.A." also
    /// match.
    /// </summary>
    [GeneratedRegex(@"(?<v>[A-Za-z][A-Za-z\-/' ]{1,30}?)\s+(?:local\s+gover[n]?ment(?:\s+area)?|l\.?\s?g\.?\s?a\.?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LocalGovernmentRegex();
}
