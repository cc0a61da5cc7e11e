namespace DalveDex.Infrastructure.Updates;

/// <summary>
/// The update server's description of the latest installer, as JSON with camelCase names.
/// Every field but the three signature ones enters the signed payload
/// (<see cref="UpdateSignature.Payload"/>).
/// </summary>
public sealed record UpdateManifest {
    public string? Product { get; init; }
    public string? Platform { get; init; }
    public string? Version { get; init; }
    /// <summary>The installer's file name, fetched from beside the manifest.</summary>
    public string? FileName { get; init; }
    /// <summary>The installer's length in bytes.</summary>
    public long Size { get; init; }
    /// <summary>SHA-256 of the installer, hex.</summary>
    public string? Sha256 { get; init; }
    public string? MinimumVersion { get; init; }
    /// <summary>Null signs as mandatory.</summary>
    public bool? Mandatory { get; init; }
    public string? ReleaseDate { get; init; }
    /// <summary>ES256 over the payload, IEEE P1363, base64url.</summary>
    public string? Signature { get; init; }
    public string? SignatureAlgorithm { get; init; }
    public string? SignatureKeyId { get; init; }
}
