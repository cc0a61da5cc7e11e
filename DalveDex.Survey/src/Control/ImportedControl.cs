using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// One control mark recovered from a source drawing, with what is known about where it came
/// from.
/// </summary>
public sealed record ImportedControl
{
    /// <summary>The control name exactly as it appeared in the drawing, before any cleanup.</summary>
    public required string Name { get; init; }

    public required ControlClass Class { get; init; }
    public required Coordinate Position { get; init; }
    /// <summary>
    /// Stays empty when the drawing gave no layer or entity type for the label.
    /// </summary>
    public string SourceLayer { get; init; } = string.Empty;
    public string SourceEntityType { get; init; } = string.Empty;

    /// <summary>
    /// How many written copies contributed. One means a single label; more means several
    /// identical labels overlapped and were collapsed.
    /// </summary>
    public int Copies { get; init; } = 1;

    /// <summary>
    /// A row carries exactly one issue, so Conflict and Suspicious rows stay in Controls but drop
    /// out of Valid and out of the valid counts.
    /// </summary>
    public ControlIssue Issue { get; init; } = ControlIssue.None;

    /// <summary>True when nothing about this row needs looking at before it is used.</summary>
    public bool IsValid => Issue == ControlIssue.None;
}
