using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DalveDex.Infrastructure.Updates;

/// <summary>
/// Signature of the update manifest.
/// 
/// ES256 against the keys embedded in the binary: a compromised server serving
/// a tampered manifest cannot forge the signature without the private key, which
/// lives on the emission machine, the single one allowed to emit manifests.
/// 
/// The signed payload pins each field on its own line with a key=value shape and
/// no escapes: it is human-readable, easy to reproduce by hand for human
/// verification, and immune to canonical JSON ambiguities.
/// </summary>
public static class UpdateSignature {
    /// <summary>
    /// First line of the payload, which pins the format. Bumping it after an
    /// incompatible change forces a new manifest: a fix inside the downloader,
    /// never a new parser.
    /// </summary>
    public const string PayloadVersion = "BRIDADEX-UPDATE-V1";

    /// <summary>
    /// Canonical payload signed by the emission and verified by the client.
    /// Optional fields enter as empty strings: the shape does not depend on
    /// which of them is present. A field carrying line breaks is refused here,
    /// before anything is signed or compared.
    /// </summary>
    public static string Payload(UpdateManifest manifest) {
        ArgumentNullException.ThrowIfNull(manifest);
        var sb = new StringBuilder();
        // Each field sits on its own line ending in '\n', never "\r\n", so the signed bytes are
        // the same on every platform.
        sb.Append(PayloadVersion).Append('\n');
        sb.Append(CultureInfo.InvariantCulture, $"product={SignedField(manifest.Product)}\n");
        sb.Append(CultureInfo.InvariantCulture, $"platform={SignedField(manifest.Platform)}\n");
        sb.Append(CultureInfo.InvariantCulture, $"version={SignedField(manifest.Version)}\n");
        sb.Append(CultureInfo.InvariantCulture, $"fileName={SignedField(manifest.FileName)}\n");
        sb.Append(CultureInfo.InvariantCulture, $"size={manifest.Size}\n");
        // Hex case is folded before signing, so an uppercase or lowercase hash in the manifest
        // yields the same payload.
        sb.Append(CultureInfo.InvariantCulture, $"sha256={SignedField(manifest.Sha256).ToLowerInvariant()}\n");
        sb.Append(CultureInfo.InvariantCulture, $"minimumVersion={SignedField(manifest.MinimumVersion)}\n");
        // A null Mandatory counts as mandatory: only an explicit false signs as 0.
        sb.Append(CultureInfo.InvariantCulture, $"mandatory={(manifest.Mandatory != false ? 1 : 0)}\n");
        // The payload ends with a trailing '\n'; the emission must sign exactly this text,
        // including that final newline.
        sb.Append(CultureInfo.InvariantCulture, $"releaseDate={SignedField(manifest.ReleaseDate)}\n");
        return sb.ToString();
    }

    /// <summary>
    /// Verifies the manifest signature against each key embedded in the binary.
    /// Fails as it cannot verify: a signature against an unknown key, over a
    /// corrupted manifest or with an unsupported algorithm is simply absent,
    /// with no exception and no retry.
    /// </summary>
    public static bool Verify(UpdateManifest manifest, IReadOnlyDictionary<string, ECDsa> keys) {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(keys);
        // Any missing piece, an algorithm other than ES256 or a key id outside the embedded set
        // ends here as false, before any decoding.
        if (string.IsNullOrEmpty(manifest.Signature)
            || !string.Equals(manifest.SignatureAlgorithm, "ES256", StringComparison.Ordinal)
            || string.IsNullOrEmpty(manifest.SignatureKeyId) || !keys.TryGetValue(manifest.SignatureKeyId, out ECDsa? key))
            return false;
        try {
            // base64url, with or without padding.
            string padded = manifest.Signature.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: a 86-char unpadded signature gets two '=' (86 % 4 = 2,
            // (4 - 2) % 4 = 2), a multiple of four gets none.
            padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
            byte[] signature = Convert.FromBase64String(padded);
            // ES256 in IEEE P1363 form is r and s of 32 bytes each, so any other length cannot be
            // a valid signature.
            if (signature.Length != 64)
                return false;
            // Payload is rebuilt here, so a field with a line break throws FormatException and is
            // caught below as a failed check.
            return key.VerifyData(Encoding.UTF8.GetBytes(Payload(manifest)), signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        } catch (Exception ex) when (ex is FormatException or CryptographicException) {
            // A signature that does not decode or does not verify is not a
            // signed update. It is not an exception the user needs to see.
            return false;
        }
    }

    // A signed field with a line break could join or split itself with a
    // different one in the payload. Refused here, never canonicalized: the whole
    // design relies on the emission and the binary agreeing on what was signed.
    internal static string SignedField(string? value) {
        string text = value ?? string.Empty;
        // Both '\n' and '\r' are refused, since either could split a field into an extra line on
        // some reader.
        return text.Contains('\n', StringComparison.Ordinal) || text.Contains('\r', StringComparison.Ordinal)
            ? throw new FormatException("A signed field cannot contain a line break.")
            : text;
    }
}
