/*
 * Makes a P-256 key per instance, exposes its public half as PEM under key id "test", and signs
 * claims as two-part tokens. Each token is the Web-default JSON of the claims in base64url, a dot,
 * then the base64url ECDSA SHA-256 signature over those same JSON bytes.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using DalveDex.Licensing;

namespace DalveDex.Tests.Licensing;

/// <summary>Tokens signed with a key the test makes for itself; the program never sees this key.</summary>
internal sealed class TestLicence : IDisposable
{
    public static readonly DateTimeOffset Issued = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public IReadOnlyDictionary<string, string> Keys => new Dictionary<string, string> { ["test"] = key.ExportSubjectPublicKeyInfoPem() };

    public LicenseValidator Validator() => new(Keys, null);

    /// <summary>
    /// The default claims are issued at Issued, expire 365 days later, fall due for refresh after
    /// 30 days, and carry tier "master" and an empty maximum version.
    /// </summary>
    public static LicenseClaims Claims(string machineId, string? tier = "master", string maxVersion = "") =>
        new("L-1", "Surveyor", "desktop", "annual", Issued, Issued.AddDays(365), Issued.AddDays(30),
            machineId, "active", maxVersion, Tier: tier);

    public string Sign(LicenseClaims claims)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // SignData without a format argument produces the IEEE P1363 fixed-field signature form.
        return Base64Url.EncodeToString(payload) + "." +
            Base64Url.EncodeToString(key.SignData(payload, HashAlgorithmName.SHA256));
    }

    public void Dispose() => key.Dispose();
}
