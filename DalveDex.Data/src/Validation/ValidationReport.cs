namespace DalveDex.Data.Validation;

/// <summary>
/// The outcome of inspecting a survey file: the problems found, where they
/// were found, and a verdict adequate for deciding whether its contents can
/// be trusted.
/// </summary>
public sealed record ValidationReport(IReadOnlyList<ValidationIssue> Issues)
{
    /// <summary>A report with nothing wrong with it.</summary>
    public static ValidationReport Empty { get; } = new([]);

    /// <summary>
    /// True if any issue is of <see cref="IssueSeverity.Error"/> severity —
    /// that is, if something is known to be genuinely wrong rather than
    /// merely worth a second look.
    /// </summary>
    public bool HasErrors => Issues.Any(i => i.Severity == IssueSeverity.Error);

    /// <summary>The number of <see cref="IssueSeverity.Warning"/> issues.</summary>
    public int WarningCount => Issues.Count(i => i.Severity == IssueSeverity.Warning);

    /// <summary>The number of <see cref="IssueSeverity.Error"/> issues.</summary>
    public int ErrorCount => Issues.Count(i => i.Severity == IssueSeverity.Error);
}
