namespace DalveDex.Data.Import;

/// <summary>Per-row validity assigned by the parser.</summary>
public enum TextRecordStatus
{
    /// <summary>
    /// Valid is the default value, so a row whose status is never set counts as valid.
    /// </summary>
    Valid,
    Warning,
    Uncertain,
    /// <summary>The row was read, but something in it was changed, such as a repeated id renamed.</summary>
    Changed,
    /// <summary>The row cannot be used as read.</summary>
    Invalid,
    /// <summary>A row read from a plan that can be taken as it is.</summary>
    Ready,
    /// <summary>A row read from a plan that someone must check before it is used.</summary>
    NeedsReview,
    /// <summary>A row the person should look at again.</summary>
    CheckThis
}
