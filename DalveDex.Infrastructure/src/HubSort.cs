namespace DalveDex.Infrastructure;

/// <summary>
/// Ordering of the Hub list. The persisted value is the
/// constant's name; a stored value that does not fit anything falls back to
/// <see cref="LastOpened"/>, so a changed or removed order never breaks the
/// app (a .dalvedex bak-1 written by an earlier version loads).
/// </summary>
public enum HubSort {
    /// <summary>Recently opened first (default, the only order v18 had).</summary>
    LastOpened,
    /// <summary>By project name asc, culture invariant.</summary>
    Name,
    /// <summary>By file modification date desc.</summary>
    Modified,
    /// <summary>
    /// The hub's "Most used" choice. The catalogue keeps no use count, so this falls back to
    /// <see cref="LastOpened"/> order.
    /// </summary>
    MostUsed,
    /// <summary>The hub's "Last opened" choice, ordered as <see cref="LastOpened"/>.</summary>
    Recent
}
