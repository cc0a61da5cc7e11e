using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalveDex.Licensing;

/// <summary>
/// Reads a token — base64url(claims as JSON) "." base64url(ECDSA P-256/SHA-256 signature of those
/// bytes) — and decides what it grants on this machine, at this time, for this version.
/// </summary>
public sealed class LicenseValidator : ILicenseValidator
{
    /// <summary>The product a desktop licence names.</summary>
    public const string Product = "desktop";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IReadOnlyDictionary<string, string> keys;
    private readonly LicensePolicy policy;

    /// <param name="keys">Key id → public key in PEM; a token naming a key id is checked against that key only.</param>
    /// <param name="policy">Null means <see cref="LicensePolicy.Default"/>.</param>
    public LicenseValidator(IReadOnlyDictionary<string, string> keys, LicensePolicy? policy)
    {
        this.keys = keys ?? throw new ArgumentNullException(nameof(keys));
        this.policy = policy ?? LicensePolicy.Default;
    }

    public LicenseState Validate(string? token, string machineId, DateTimeOffset now, Version version)
    {
        if (string.IsNullOrWhiteSpace(token)) return LicenseState.None;

        var parts = token.Trim().Split('.');
        LicenseClaims? claims = null;
        byte[] payload = [], signature = [];
        try
        {
            if (parts.Length == 2)
            {
                payload = Base64Url.DecodeFromChars(parts[0]);
                signature = Base64Url.DecodeFromChars(parts[1]);
                claims = JsonSerializer.Deserialize<LicenseClaims>(payload, Json);
            }
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
        }

        if (claims is null) return new(LicenseStatus.Tampered, null, "The licence is damaged and cannot be read.");

        var candidates = claims.KeyId is { } keyId ? keys.Where(k => k.Key == keyId) : keys;
        if (!candidates.Any(k => Verifies(k.Value, payload, signature)))
            return new(LicenseStatus.InvalidSignature, null, "The licence is not signed by the licence server.");

        if (!string.Equals(claims.Product, Product, StringComparison.OrdinalIgnoreCase))
            return new(LicenseStatus.WrongProduct, claims, "This licence is for another product.");
        if (!string.Equals(claims.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
            return new(LicenseStatus.WrongMachine, claims, "This licence was issued for another computer.");
        if (string.Equals(claims.Status, "revoked", StringComparison.OrdinalIgnoreCase))
            return new(LicenseStatus.Revoked, claims, "This licence has been revoked.");
        // Compared on three components, so build 1.2.3.0 is covered by a licence up to 1.2.3.
        if (Version.TryParse(claims.MaxVersion, out var max) && Three(version) > Three(max))
            return new(LicenseStatus.WrongProduct, claims, $"This licence covers versions up to {max.ToString(3)}.");

        // The clock is before the licence was issued: it has been set back.
        if (now < claims.IssuedAt)
            return new(LicenseStatus.TimeTampered, claims, "This computer's clock is earlier than the licence's issue date. Correct the date and time.");

        var expired = claims.ExpiresAt.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
        if (now > claims.ExpiresAt + policy.ExpiryGrace)
            return new(LicenseStatus.ExpiredBlocked, claims, $"This licence expired on {expired}.");
        if (now > claims.ExpiresAt)
            return new(LicenseStatus.ExpiredGracePeriod, claims, $"This licence expired on {expired}. Renew it to keep working.");
        // Usable offline for a while past the refresh date, then only once refreshed.
        if (now > claims.RefreshAfter + policy.OfflineGrace)
            return new(LicenseStatus.ExpiredBlocked, claims, "This licence has not been refreshed for too long. Connect to the internet to refresh it.");

        return new(LicenseStatus.Valid, claims, "Licensed to " + claims.Customer + ".");
    }

    private static Version Three(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    private static bool Verifies(string pem, byte[] payload, byte[] signature)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return key.VerifyData(payload, signature, HashAlgorithmName.SHA256);
    }
}
