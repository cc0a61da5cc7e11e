namespace DalveDex.Survey.Control;

/// <summary>
/// A control connection the user has drawn - two controls known to form
/// one line.
/// </summary>
public sealed record ControlLink(string FromId, string ToId, string Description = "")
{
    /// <summary>
    /// Whether this is the same physical line as <paramref name="other"/>:
    /// same two controls, in either order. Redrawing a link the wrong way
    /// round should not leave both behind.
    /// </summary>
    public bool JoinsSamePairAs(ControlLink other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // The && pairs bind tighter than ||, so this reads as same order or reversed order;
        // comparison ignores case, so "cp1" and "CP1" are the same control.
        return Matches(FromId, other.FromId) && Matches(ToId, other.ToId)
            || (Matches(FromId, other.ToId) && Matches(ToId, other.FromId));
    }

    /// <summary>
    /// Ordinal ignoring case, so the match never depends on the current culture.
    /// </summary>
    private static bool Matches(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// A tie the user has drawn between a control and a survey point - the
/// point was located from that mark.
/// </summary>
public sealed record ControlTie(string ControlId, string SurveyPointId, string Description = "");
