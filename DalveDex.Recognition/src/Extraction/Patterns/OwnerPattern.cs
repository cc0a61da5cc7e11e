/*
 * Compiled regex for text that ends in "belong to", "belongs to" or "belonging to" (optionally
 * after "said to"), or that ends in "property".
 */
using System.Text.RegularExpressions;

namespace DalveDex.Recognition.Extraction.Patterns;

public static partial class OwnerPattern
{
    [GeneratedRegex(@"(?:said\s+to\s+)?belong(?:s|ing)?\s+to\s*$|property\s*$", 
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex Instance { get; }
}
