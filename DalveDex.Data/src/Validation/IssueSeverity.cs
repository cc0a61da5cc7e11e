namespace DalveDex.Data.Validation;

/// <summary>
/// How serious a problem found while inspecting a survey file is, for the
/// purpose of deciding whether the affected figures can be believed.
/// </summary>
public enum IssueSeverity
{
    /// <summary>
    /// Worth telling the person about, but not something that makes the
    /// data wrong.
    /// </summary>
    Information,

    /// <summary>
    /// Probably a problem, but the data may still be usable.
    /// </summary>
    Warning,

    /// <summary>
    /// The data cannot be trusted as read.
    /// </summary>
    Error,
}
