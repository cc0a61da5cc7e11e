using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// One reference marker as the data declares it: a surveyed point given a
/// name that classifies as a control.
/// </summary>
/// <remarks>
/// This is a database, not a survey - nothing here is measured against
/// anything. Records that occupy the same mark more than once COLLAPSE to
/// one, but every copy is counted (<see cref="Copies" />), and records
/// that DISAGREE about a position are flagged rather than collapsed: a
/// control that was moved or re-established is worth knowing about.
/// </remarks>
public sealed record ImportedControl
{
    public required string Name { get; init; }
    public required ControlClass Class { get; init; }
    public required Coordinate Position { get; init; }
    public required string SourceLayer { get; init; }

    /// <summary>The entity types the record came from: the point's and the
    /// label's, joined by "+".</summary>
    public required string SourceEntityType { get; init; }

    /// <summary>How many source records described this control (1 unless
    /// coincident copies collapsed).</summary>
    public required int Copies { get; init; }

    public required ControlIssue Issue { get; init; }
}

/// <summary>
/// A label on the drawing that did not become a control, with the reason.
/// </summary>
public sealed record RejectedLabel(
    string Text, Coordinate Position, string Layer, string Why);

/// <summary>The outcome of an import: the controls found, and what could
/// not be classified or matched.</summary>
public sealed record ControlDatabaseImportResult
{
    public required EstimatedValues<ImportedControl> Controls { get; init; }

    /// <summary>Labels beside a point that do not classify as a
    /// control.</summary>
    public required EstimatedValues<RejectedLabel> Unclassified { get; init; }

    /// <summary>Control-looking labels with no point near them - texts
    /// placed away from their mark, which is also worth noticing.</summary>
    public required IReadOnlyList<RejectedLabel> Unmatched { get; init; }

    /// <summary>Coincident copies that collapsed into one control.</summary>
    public required int DuplicatesCollapsed { get; init; }

    /// <summary>Positions shared by controls of different names, each given
    /// as those names joined by " = ".</summary>
    public required IReadOnlyList<string> SharedCoordinates { get; init; }

    /// <summary>Data points no control name was found adjacent to.</summary>
    public required int UnlabelledPoints { get; init; }

    /// <summary>Controls per layer, so a hit rate can be judged.</summary>
    public required IReadOnlyDictionary<string, int> Layers { get; init; }

    /// <summary>
    /// UnlabelledPoints, SharedCoordinates and DuplicatesCollapsed are ignored here; a result with
    /// only unlabelled points still counts as empty.
    /// </summary>
    public bool IsEmpty =>
        Controls.Count == 0 && Unclassified.Count == 0 && Unmatched.Count == 0;
}
