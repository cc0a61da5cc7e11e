using System.Globalization;

using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// The result of building a control database from a drawing: the controls that were recovered,
/// and the bookkeeping that makes the gaps visible.
/// </summary>
public sealed record ControlDatabaseImportResult
{
    /// <summary>The controls that became database rows.</summary>
    public required IReadOnlyList<ImportedControl> Controls { get; init; }

    /// <summary>
    /// Annotation found but not recognised as a control at all: property pins, boundary marks
    /// and the like. Expected and harmless, but worth being able to point at a plan.
    /// </summary>
    public required IReadOnlyList<RejectedLabel> Unclassified { get; init; }

    /// <summary>
    /// Control names that were found in the drawing but had no point to attach them to, and so
    /// did not become rows.
    /// </summary>
    public required IReadOnlyList<RejectedLabel> Unmatched { get; init; }

    /// <summary>
    /// How many extra copies of the same control (same name, same coordinate) were collapsed
    /// into a single row.
    /// </summary>
    public int DuplicatesCollapsed { get; init; }

    /// <summary>
    /// Coordinates where more than one distinct control name was found; each of those names is
    /// kept.
    /// </summary>
    public IReadOnlyList<string> SharedCoordinates { get; init; } = Array.Empty<string>();

    /// <summary>How many placed points had no control name against them in the drawing.</summary>
    public int UnlabelledPoints { get; init; }

    /// <summary>
    /// How many annotation entities were read, keyed by the layer they sat on, so a surprising
    /// layer is visible at a glance.
    /// </summary>
    public IReadOnlyDictionary<string, int> Layers { get; init; } =
        new Dictionary<string, int>();

    /// <summary>Controls with no issue against them.</summary>
    public IEnumerable<ImportedControl> Valid => Controls.Where(static c => c.IsValid);

    /// <summary>
    /// Rows with the same name at different coordinates; they are counted but never reach Valid.
    /// </summary>
    public IEnumerable<ImportedControl> Conflicts =>
        Controls.Where(static c => c.Issue == ControlIssue.Conflict);

    /// <summary>
    /// Rows whose coordinates were flagged; they are held back from Valid in the same way as
    /// conflicts.
    /// </summary>
    public IEnumerable<ImportedControl> Suspicious =>
        Controls.Where(static c => c.Issue == ControlIssue.Suspicious);

    /// <summary>The extent of the valid controls, or null if there are none.</summary>
    public BoundingBox? Extent =>
        Valid.Any() ? BoundingBox.FromCoordinates(Valid.Select(static c => c.Position)) : null;

    /// <summary>
    /// A plain-text summary suitable for showing the user before any database is written.
    /// </summary>
    public string Report(string title, string source, string crs)
    {
        // Counts and coordinates follow the user's locale, so the same import can read as "1,234"
        // on one machine and "1.234" on another.
        CultureInfo culture = CultureInfo.CurrentCulture;
        var lines = new List<string>
        {
            title,
            string.Empty,
            "Source:",
            $"    {source}",
            string.Empty,
            "Coordinate system:",
            $"    {crs}",
            string.Empty,
            $"Total valid controls: {Valid.Count().ToString("N0", culture)}",
        };

        // Walks every order and every family, so zero-count families still get a line and the
        // layout stays the same between imports.
        foreach (ControlOrder order in Enum.GetValues<ControlOrder>())
        {
            lines.Add(string.Empty);
            lines.Add($"{ControlClassification.Describe(order)}:");
            foreach (string family in ControlClassification.FamiliesOf(order))
            {
                // The family name is left-aligned in 8 characters and the count right-aligned in 8
                // with group separators: family "GPS" with 1234 rows gives "    GPS        1,234"
                // in an English culture.
                lines.Add(string.Create(culture,
                    $"    {family,-8}{Valid.Count(v => v.Class.Family == family),8:N0}"));
            }
        }

        lines.Add(string.Empty);
        lines.Add("Held back for review (not suggested):");
        lines.Add($"    Same name at different coordinates: {Conflicts.Count().ToString("N0", culture)}");
        lines.Add($"    Suspicious coordinates:             {Suspicious.Count().ToString("N0", culture)}");
        lines.Add(string.Empty);
        lines.Add("Not made controls:");
        lines.Add($"    Unclassified labelled points: {Unclassified.Count.ToString("N0", culture)}");
        lines.Add($"    Control names with no point:  {Unmatched.Count.ToString("N0", culture)}");
        lines.Add($"    Points with no label:         {UnlabelledPoints.ToString("N0", culture)}");
        lines.Add(string.Empty);
        lines.Add(
            $"Duplicate copies merged (same name, same coordinate): {DuplicatesCollapsed.ToString("N0", culture)}");
        lines.Add(
            $"Different names on one coordinate (both kept): {SharedCoordinates.Count.ToString("N0", culture)}");
        // Extent is built from valid controls only, so conflicting or suspicious positions never
        // widen it. The line is left out when nothing is valid.
        if (Extent is { } extent)
        {
            // F0 rounds to whole coordinate units, so this shows the extent's reach, not exact
            // values.
            lines.Add(string.Create(culture,
                $"Extent: E {extent.MinEasting:F0} – {extent.MaxEasting:F0}, N {extent.MinNorthing:F0} – {extent.MaxNorthing:F0}"));
        }
        // The line ending follows the host platform.
        return string.Join(Environment.NewLine, lines);
    }
}
