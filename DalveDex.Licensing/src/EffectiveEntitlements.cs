namespace DalveDex.Licensing;

/// <summary>
/// What the current licence grants — the single source of truth for "what may this install do".
/// Derived from the <see cref="LicenseState"/> each time it is asked for, so no second copy of the
/// entitlement is stored.
/// </summary>
/// <remarks>
/// Immutable and safe to share. Build one through <see cref="LicenseEntitlements.For(LicenseState)"/>;
/// <see cref="None"/> is the value for an installation with nothing licensed.
/// </remarks>
public sealed record EffectiveEntitlements(
    string? TierId,
    string TierName,
    EntitlementBasis Basis,
    IReadOnlySet<string> Features)
{
    /// <summary>Nothing licensed — every gated capability closed.</summary>
    public static EffectiveEntitlements None { get; } = new(
        TierId: null,
        TierName: "No licence",
        Basis: EntitlementBasis.None,
        Features: new HashSet<string>(StringComparer.Ordinal));

    /// <summary>True when the licence grants the named capability.</summary>
    public bool Has(string capability) => Features.Contains(capability);

    /// <summary>
    /// Set only when the licence names a tier this software does not recognise — the honest reason
    /// behind "this feature is not included" when every capability is closed.
    /// </summary>
    public string Problem => Basis == EntitlementBasis.UnknownTier
        ? "This licence names a tier ('" + TierId + "') this version of GEO3NEX does not recognise, " +
          "so only the core features are available. Refresh the licence online or update GEO3NEX."
        : string.Empty;
}
