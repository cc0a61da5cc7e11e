/*
 * Finds a name of three to 26 letters, spaces or hyphens written just before the word STATE.
 */
namespace DalveDex.Recognition.Council;

using System.Text.RegularExpressions;

public sealed partial class PdfFootprintMiner
{
    /// <summary>
    /// Matching ignores case, so a lowercase "state" is also found.
    /// </summary>
    [GeneratedRegex(@"\b(?<v>[A-Za-z][A-Za-z\- ]{2,25}?)\s+STATE\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StateRegex();
}
