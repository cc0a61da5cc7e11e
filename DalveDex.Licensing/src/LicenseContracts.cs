namespace DalveDex.Licensing;

/// <summary>The licence as the rest of the program sees it; <see cref="LicenseService"/> is the one implementation.</summary>
public interface ILicenseService
{
    LicenseState Current { get; }

    event EventHandler<LicenseState>? Changed;

    string? InstalledToken { get; }

    string MachineId { get; }

    ServerConnection Connection { get; }

    LicenseState Check();

    Task<LicenseState> ActivateAsync(string licenseKey, CancellationToken cancellationToken);

    LicenseState InstallToken(string token);

    Task<LicenseState> RefreshAsync(CancellationToken cancellationToken);

    Task<LicenseState> DeactivateAsync(CancellationToken cancellationToken);
}

/// <summary>Where the installed token and the anti-rollback "last seen" time are kept.</summary>
public interface ILicenseStore
{
    string? ReadToken();

    void WriteToken(string token);

    void DeleteToken();

    DateTimeOffset? ReadLastSeen();

    void WriteLastSeen(DateTimeOffset lastSeen);
}

/// <summary>Turns a stored token into the state of the licence on this machine at a given time.</summary>
public interface ILicenseValidator
{
    LicenseState Validate(string? token, string machineId, DateTimeOffset now, Version version);
}

/// <summary>The licence server: hands out, renews and takes back signed tokens.</summary>
public interface ILicenseActivator
{
    bool IsConfigured { get; }

    Task<LicenseReply> ActivateAsync(string licenseKey, string machineId, CancellationToken cancellationToken);

    Task<LicenseReply> RefreshAsync(string token, string machineId, CancellationToken cancellationToken);

    Task DeactivateAsync(string token, string machineId, CancellationToken cancellationToken);
}

/// <summary>A stable identifier of this computer, the one a token is issued for.</summary>
public interface IMachineIdentityService
{
    string MachineId();
}

/// <summary>What is known of the licence server.</summary>
public enum ServerConnection
{
    NotConfigured,
    NotChecked,
    Online,
    Offline,
}

/// <summary>Where an <see cref="EffectiveEntitlements"/> came from.</summary>
public enum EntitlementBasis
{
    None,
    Legacy,
    Tier,
    UnknownTier,

    // The desktop's name for a licence whose tier this build knows.
    LegacyOrSimpleTier = Tier,
}

/// <summary>A licence operation the server refused, or one that cannot be attempted.</summary>
public sealed class LicensingException(string message) : Exception(message);
