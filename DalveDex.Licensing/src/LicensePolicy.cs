namespace DalveDex.Licensing;

/// <summary>
/// The rules for how long a licence remains usable without contacting the server, and how long
/// it remains usable after expiring.
/// </summary>
public sealed record LicensePolicy
{
    /// <summary>
    /// OfflineGrace defaults to OfflineGraceDays, so changing the constant changes the default; an
    /// init value overrides both.
    /// </summary>
    public TimeSpan OfflineGrace { get; init; } = TimeSpan.FromDays(OfflineGraceDays);
    public TimeSpan ExpiryGrace { get; init; } = TimeSpan.FromDays(3);

    public static LicensePolicy Default { get; } = new();

    public const int OfflineGraceDays = 7;
}
