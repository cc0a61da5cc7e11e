/*
 * Compiled regex that captures a comma-grouped decimal before "m N", so "1,234.5 mN" captures
 * "1,234.5".
 */
using System.Text.RegularExpressions;

namespace DalveDex.Recognition.Extraction.Patterns;

public static partial class AreaPattern
{
    [GeneratedRegex(@"(?<v>[\d,]+\.\d+)\s*m\s*N\b", 
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex Instance { get; }
}
