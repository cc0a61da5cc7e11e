namespace DalveDex.Data.Import;

/// <summary>Per-row validity assigned by the parser.</summary>
public enum TextRecordStatus
{
    /// <summary>
    /// Valid is the default value, so a row whose status is never set counts as valid.
    /// </summary>
    Valid,
    Warning,
    Uncertain
}
