using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalveDex.Infrastructure.Updates;

/// <summary>
/// Outcome of one update check. Manifest and LatestVersion are given only for a manifest whose
/// signature is <see cref="SignatureState.Valid"/>.
/// </summary>
public sealed record UpdateCheckResult(UpdateStatus Status, SignatureState Signature, UpdateManifest? Manifest, string? LatestVersion);

/// <summary>What the last installer run left: its exit code, 0 when it installed.</summary>
public sealed record LastUpdateResult(int ExitCode) {
    public bool Succeeded => ExitCode == 0;
}

/// <summary>
/// Reads the signed manifest from the update server, compares its version with the running one
/// and downloads the installer it names.
/// </summary>
public sealed class UpdateService : IDisposable {
    /// <summary>The update server unless another is configured.</summary>
    public const string ProductionServer = "https://downloads.example/";
    private const string ManifestName = "manifest.json";
    /// <summary>The installer writes its exit code here, in <see cref="DownloadDirectory"/>.</summary>
    private const string ResultFileName = "last-update-result.txt";

    // The keys manifests are signed with, by key id. This release embeds none, so every manifest
    // is refused until a key is added here.
    private static readonly IReadOnlyDictionary<string, ECDsa> EmbeddedKeys = new Dictionary<string, ECDsa>();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http;
    private readonly IReadOnlyDictionary<string, ECDsa> keys;

    /// <summary>The configured server, the embedded keys and the Updates folder under the user's data.</summary>
    public UpdateService()
        : this(Server(), EmbeddedKeys, Path.Combine(AppPaths.CreateDefault().Root, "Updates")) {
    }

    public UpdateService(Uri server, IReadOnlyDictionary<string, ECDsa> keys, string downloadDirectory) {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadDirectory);
        this.keys = keys;
        DownloadDirectory = downloadDirectory;
        http = new HttpClient { BaseAddress = server, Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BRIDADEX-Updates/1");
    }

    /// <summary>Where installers are downloaded and the installer leaves its result and log.</summary>
    public string DownloadDirectory { get; }

    /// <summary>Where the update server is: $BRIDADEX_UPDATE_SERVER, or <see cref="ProductionServer"/>.</summary>
    public static Uri Server() {
        var configured = Environment.GetEnvironmentVariable("BRIDADEX_UPDATE_SERVER");
        // Plain HTTP is accepted only for a loopback host; any other value, including an unset
        // variable, falls back to the production server.
        if (Uri.TryCreate(configured, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            return uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
        return new Uri(ProductionServer);
    }

    /// <summary>
    /// Fetches the manifest and verifies its signature. A network that cannot be reached is
    /// <see cref="UpdateStatus.Offline"/>; a server error, an unreadable manifest or one whose
    /// signature is not valid is <see cref="UpdateStatus.Error"/>.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(string currentVersion, CancellationToken cancellationToken = default) {
        UpdateManifest? manifest;
        try {
            manifest = await http.GetFromJsonAsync<UpdateManifest>(ManifestName, Json, cancellationToken).ConfigureAwait(false);
        } catch (HttpRequestException ex) when (ex.StatusCode is null) {
            return new(UpdateStatus.Offline, SignatureState.NotSigned, null, null);
        } catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) {
            return new(UpdateStatus.Offline, SignatureState.NotSigned, null, null);
        } catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException) {
            return new(UpdateStatus.Error, SignatureState.NotSigned, null, null);
        }

        if (manifest is null)
            return new(UpdateStatus.Error, SignatureState.NotSigned, null, null);
        var signature = SignatureOf(manifest);
        if (signature != SignatureState.Valid)
            return new(UpdateStatus.Error, signature, null, null);
        return new(VersionComparer.IsNewer(currentVersion, manifest.Version) ? UpdateStatus.UpdateAvailable : UpdateStatus.UpToDate,
            signature, manifest, manifest.Version);
    }

    /// <summary>
    /// Downloads the installer the manifest names into <see cref="DownloadDirectory"/> and returns
    /// its path. A file whose size or SHA-256 differs from the manifest is deleted and
    /// <see cref="InvalidDataException"/> thrown.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(manifest);
        var name = Path.GetFileName(manifest.FileName);
        if (string.IsNullOrEmpty(name))
            throw new InvalidDataException("The update manifest names no installer.");
        Directory.CreateDirectory(DownloadDirectory);
        var target = Path.Combine(DownloadDirectory, name);
        var partial = target + ".partial";
        byte[] hash;
        using (var response = await http.GetAsync(Uri.EscapeDataString(name), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false)) {
            response.EnsureSuccessStatusCode();
            await using var file = new FileStream(partial, FileMode.Create, FileAccess.ReadWrite);
            await response.Content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            file.Position = 0;
            hash = await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false);
        }

        if (new FileInfo(partial).Length != manifest.Size
            || !string.Equals(Convert.ToHexString(hash), manifest.Sha256, StringComparison.OrdinalIgnoreCase)) {
            File.Delete(partial);
            throw new InvalidDataException("The downloaded installer does not match the update manifest.");
        }

        File.Move(partial, target, true);
        return target;
    }

    /// <summary>
    /// Reads and removes the exit code the last installer run left in
    /// <see cref="DownloadDirectory"/>; null when there is none or it cannot be read.
    /// </summary>
    public LastUpdateResult? TakeLastUpdateResult() {
        var path = Path.Combine(DownloadDirectory, ResultFileName);
        try {
            if (!File.Exists(path))
                return null;
            var text = File.ReadAllText(path).Trim();
            File.Delete(path);
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) ? new LastUpdateResult(code) : null;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return null;
        }
    }

    public void Dispose() => http.Dispose();

    private SignatureState SignatureOf(UpdateManifest manifest) {
        if (string.IsNullOrEmpty(manifest.Signature))
            return SignatureState.NotSigned;
        if (manifest.SignatureAlgorithm != "ES256" || manifest.SignatureKeyId is null || !keys.ContainsKey(manifest.SignatureKeyId))
            return SignatureState.Unsupported;
        return UpdateSignature.Verify(manifest, keys) ? SignatureState.Valid : SignatureState.Invalid;
    }
}
