/*
 * Two compiled, case-insensitive regexes, each putting its captured value in group "v".
 */
using System.Text.RegularExpressions;

namespace DalveDex.Recognition.Extraction.Patterns;

public static partial class LocationPattern
{
    /// <summary>
    /// The whole line must be "at" followed by text that starts with a digit, or by a letter and at
    /// least five more characters.
    /// </summary>
    [GeneratedRegex(@"^at\s+(?<v>\d.*|[A-Z].{5,})$", 
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex Instance { get; }

    [GeneratedRegex(@"(?<v>[\d,]+\.\d+)\s*m\s*E\b", 
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex EastingInstance { get; }
}
