using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalveDex.Cloud;

/// <summary>Who (or what) is working with the service. <see cref="Name"/> identifies the computer
/// so a team can see where each save came from.</summary>
public sealed record CloudAccount(string Email, string Name);

/// <summary>The user's plan and the storage it allows, exactly as the service reports it.</summary>
public sealed record CloudUsage(string Email, string Name, long UsedBytes, long QuotaBytes,
                                int Projects, int KeepVersions, long MaxFileBytes);

/// <summary>The immutable record of one saved state of a project.</summary>
public sealed record CloudVersion(int Version, string Sha256, long Size,
                                  string Device, string Note, DateTimeOffset CreatedAt);

/// <summary>A project and where it stands. <see cref="Metadata"/> carries what the map side
/// recorded, such as its file name, title and zone.</summary>
public sealed record CloudProject(string Id, string Name,
                                  IReadOnlyDictionary<string, string> Metadata,
                                  int HeadVersion, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,
                                  CloudVersion? Head)
{
    /// <summary>Metadata from the head version, empty string when it was never recorded —
    /// absent and empty are the same thing to the callers.</summary>
    public string Meta(string key) => Metadata.TryGetValue(key, out string? v) ? v : string.Empty;
}

/// <summary>The outcome of one upload. <see cref="Conflict"/> is the important case: the project's
/// head moved between reading it and writing it, so the caller must do nothing destructive.</summary>
/// <param name="Version">The head after this call (the new one, or the unchanged one on conflict).</param>
/// <param name="Unchanged">The server found the uploaded bytes identical to the head and minted
/// nothing.</param>
public sealed record CloudUpload(int Version, bool Conflict, bool Unchanged);

/// <summary>The service answered, and said no. Distinct from <see cref="CloudOfflineException"/>:
/// the application reacts differently — a refused save must not be queued for retry, while an
/// unreachable host must be.</summary>
public class CloudException : Exception
{
    /// <summary>
    /// Status and LicenseRequired are init-only, so a thrower that leaves them unset reports 0 and
    /// false, the same as a refusal carried in the body.
    /// </summary>
    public CloudException() { }
    /// <summary>
    /// Because CloudOfflineException derives from this class, a catch for CloudException also takes
    /// offline failures; catch the offline type first to queue instead of refusing.
    /// </summary>
    public CloudException(string message) : base(message) { }
    public CloudException(string message, Exception inner) : base(message, inner) { }

    /// <summary>HTTP status, or <c>0</c> when the failure was reported by the service in its body.</summary>
    public int Status { get; init; }

    /// <summary>True when the service is reachable and the user is signed in, but this account
    /// has no cloud licence.</summary>
    public bool LicenseRequired { get; init; }
}

/// <summary>The host could not be reached at all — DNS failure, connection refused, timeout. The
/// caller queues the work and says so, rather than reporting a failure.</summary>
public sealed class CloudOfflineException : CloudException
{
    /// <summary>
    /// The parameterless form carries a user-facing message, so an offline failure can be shown as
    /// is; Status stays 0 and LicenseRequired false.
    /// </summary>
    public CloudOfflineException()
        : base("BRIDADEX Cloud cannot be reached. Your work is safe on this computer and will be synchronised when the connection returns.") { }
    /// <summary>
    /// A caller supplying its own message replaces the reassurance text, so it should still say the
    /// work is kept locally.
    /// </summary>
    public CloudOfflineException(string message) : base(message) { }
    /// <summary>
    /// Keep the inner exception here so the underlying network error, such as a timeout or refused
    /// connection, stays visible in logs.
    /// </summary>
    public CloudOfflineException(string message, Exception inner) : base(message, inner) { }
}
