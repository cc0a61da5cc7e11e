namespace DalveDex.Data.Validation;

/// <summary>
/// Something about a survey file that is worth telling a person before the
/// points are used.
/// </summary>
/// <param name="Severity">How serious the problem is.</param>
/// <param name="Message">Plain-English description of the problem. Shown to the person verbatim.</param>
/// <param name="LineNumber">
/// The line in the source file the problem was found on, where one can be
/// identified. Null for a problem with the file as a whole.
/// </param>
public sealed record ValidationIssue(
    IssueSeverity Severity,
    string        Message,
    int?          LineNumber = null)
{
    /// <summary>
    /// A single line suitable for a status panel or a log entry, with the
    /// line number woven into the message when one is known.
    /// </summary>
    public override string ToString() =>
        LineNumber is { } line ? $"Line {line}: {Message}" : Message;
}
