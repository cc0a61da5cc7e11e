namespace DalveDex.Survey.Control;

public static class ControlSelectionCheck
{
    /// <summary>
    /// Checks that at least three distinct controls of one type are selected and that each is in the project;
    /// when violated, the reason to show. <paramref name="knownStations"/> are the stations the surveyor has marked;
    /// <paramref name="exists"/> tells whether the project has that station.
    /// </summary>
    public static (bool IsValid, string Reason) Check(IReadOnlyList<string> knownStations, Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(exists);
        // Blanks are dropped and names compared ignoring case, so "ab1" and "AB1" count as one
        // selection.
        var known = (knownStations ?? []).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (known.Count < 3)
        {
            return (false, known.Count == 0 ? "Control Survey needs three suitable controls, and none are selected yet." : $"Control Survey needs three suitable controls; only {known.Count} selected.");
        }

        var missing = known.Where(id => !exists(id)).ToList();
        if (missing.Count > 0)
        {
            return (false, "The selected control " + string.Join(", ", missing) + " is not in the project. Choose the three controls again.");
        }

        // Names that cannot be classified carry no family and are left out, so they never cause a
        // mixed-type failure.
        var families = known.Select(id => ControlClassification.Classify(id)?.Family).Where(f => f is not null).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Zero or one family passes; only two or more distinct families fail.
        return families.Length <= 1
            ? (true, string.Empty)
            : (false, "The selected controls mix types (" + string.Join(", ", families) + "). One survey uses one control type; choose three of the same type.");
    }
}
