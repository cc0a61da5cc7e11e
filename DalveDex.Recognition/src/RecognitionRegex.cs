using System.Text.RegularExpressions;

namespace DalveDex.Recognition;

/// <summary>
/// Regex rules used by the rule-based recogniser. Compiled with <see cref="RegexOptions.IgnoreCase"/>
/// + <see cref="RegexOptions.CultureInvariant"/>.
/// </summary>
internal static partial class RecognitionRegex
{
    /// <summary>"Client: Example Holdings Ltd", "Owned by Example Holdings Ltd", "Property of Example..."</summary>
    [GeneratedRegex(
        @"(?:property\s+of|owned\s+by|owner|client)\s*[:\-]?\s*(?<v>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex Client();

    /// <summary>"Situated at: 12 Sample Street", "Location: Sample Township"</summary>
    [GeneratedRegex(
        @"(?:situate[d]?\s+(?:at|in)|location)\s*[:\-]?\s*(?<v>.+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex Address();

    /// <summary>
    /// Loose address fall-back when the doc doesn't use a "Situated at" cue. Looks for
    /// a street-type label followed by a value, or street-shaped phrases: optional number
    /// + words + street-type suffix.
    /// </summary>
    [GeneratedRegex(
        @"(?:street|road|avenue|close|crescent)\s*[:\-]\s*(?<v>.+)$|" +
        @"\b(?<v>(?:\d+[A-Z]?\s+)?[A-Z][A-Za-z']+(?:\s+[A-Za-z']+){0,3}\s+(?:street|road|avenue|close|crescent))\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex AddressFallback();
}
