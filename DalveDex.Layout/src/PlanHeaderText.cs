using System.Text.RegularExpressions;

namespace DalveDex.Layout;

/// <summary>
/// Assembles a plan-header line from free text and field placeholders, so that a line whose
/// fields have no value is dropped instead of leaving bare labels behind.
/// </summary>
public static partial class PlanHeaderText
{
    /// <summary>
    /// Resolves one header line. Returns <see langword="null"/> when every field the line
    /// names is blank — the line is dropped rather than printed as bare labels. A line that
    /// names no field is returned as-is.
    ///
    /// <para>
    /// A <c>{?field}</c> placeholder that finds a value disappears entirely; one that finds
    /// none makes the whole line disappear.
    /// </para>
    /// </summary>
    public static string? Resolve(string line, Func<string, string?> value)
    {
        bool anyField = false, anyFilled = false, conditionFailed = false;
        // Each placeholder calls value once; null counts as blank and values are trimmed.
        // Conditional placeholders do not count toward anyField.
        string text = Placeholder().Replace(line, m =>
        {
            string name = m.Groups["field"].Value;
            string given = value(name)?.Trim() ?? string.Empty;
            if (m.Groups["cond"].Success)
            {
                // Empty means the line is structurally empty, and the line disappears.
                conditionFailed |= given.Length == 0;
                return string.Empty;
            }
            anyField = true;
            anyFilled |= given.Length > 0;
            return given;
        });
        if (conditionFailed || (anyField && !anyFilled))
        {
            return null;
        }
        // The result is trimmed whether or not it names a field, and a result of only whitespace
        // gives null.
        string resolved = text.Trim();
        return resolved.Length == 0 ? null : resolved;
    }

    /// <summary>
    /// Field names are ASCII letters only; "{lot1}" stays in the text as written.
    /// </summary>
    [GeneratedRegex(@"\{(?<cond>\?)?(?<field>[A-Za-z]+)\}", RegexOptions.CultureInvariant)]
    private static partial Regex Placeholder();
}
