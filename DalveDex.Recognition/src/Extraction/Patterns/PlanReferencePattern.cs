/*
 * Compiled regex that captures a reference after "plan no", "plan number" or "plan #" (an optional
 * "survey" prefix is allowed), and the value needs at least three characters.
 */
using System.Text.RegularExpressions;

namespace DalveDex.Recognition.Extraction.Patterns;

public static partial class PlanReferencePattern
{
    [GeneratedRegex(@"(?:survey\s+)?plan\s*(?:no|number|#)\.?\s*[:\-]?\s*(?<v>[A-Z0-9][A-Z0-9/\-\.]{2,})", 
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex Instance { get; }
}
