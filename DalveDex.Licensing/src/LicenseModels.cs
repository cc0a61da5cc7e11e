/*
 * Models a licence: its possible statuses, the claims it carries, and a state that pairs a status
 * with those claims and a message. LicenseEntitlements reads the state's IsUsable and Claims to
 * decide what is granted.
 */
namespace DalveDex.Licensing;

public enum LicenseStatus
{
    Unlicensed,
    Valid,
    ExpiredGracePeriod,
    TimeTampered,
    ExpiredBlocked,
    WrongMachine,
    InvalidSignature,
    WrongProduct,
    Revoked,
    Tampered,
}

/// <summary>
/// Equality compares Features element by element, in order, with ordinal comparison. A null list
/// equals only another null list.
/// </summary>
public sealed record LicenseClaims(
    string LicenseId, string Customer, string Product, string Plan,
    DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt, DateTimeOffset RefreshAfter,
    string MachineId, string Status, string MaxVersion, string? KeyId = null,
    // Added later, so a licence issued before tiers existed still reads; null on such a licence.
    string? Tier = null,
    IReadOnlyList<string>? Features = null)
{
    // Features are compared by content, not by reference.
    public bool Equals(LicenseClaims? other) =>
        other is not null
        && LicenseId == other.LicenseId && Customer == other.Customer && Product == other.Product
        && Plan == other.Plan && IssuedAt == other.IssuedAt && ExpiresAt == other.ExpiresAt
        && RefreshAfter == other.RefreshAfter && MachineId == other.MachineId && Status == other.Status
        && MaxVersion == other.MaxVersion && KeyId == other.KeyId && Tier == other.Tier
        && (Features is null
            ? other.Features is null
            : other.Features is not null && Features.SequenceEqual(other.Features, StringComparer.Ordinal));

    /// <summary>
    /// Hashes a subset of the fields that Equals compares, plus each feature in order, so claims
    /// that are equal always hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(LicenseId);
        hash.Add(MachineId);
        hash.Add(Status);
        hash.Add(Tier);
        hash.Add(ExpiresAt);
        hash.Add(IssuedAt);

        foreach (var feature in Features ?? Array.Empty<string>())
        {
            hash.Add(feature);
        }

        return hash.ToHashCode();
    }
}

public sealed record LicenseState(LicenseStatus Status, LicenseClaims? Claims, string Message)
{
    public static LicenseState None { get; } = new(LicenseStatus.Unlicensed, null, "GEO3NEX is not activated on this computer.");

    /// <summary>
    /// Only Valid, ExpiredGracePeriod and TimeTampered are usable. Any other status, including
    /// Unlicensed in None, grants nothing.
    /// </summary>
    public bool IsUsable => Status is LicenseStatus.Valid or LicenseStatus.ExpiredGracePeriod or LicenseStatus.TimeTampered;
}
