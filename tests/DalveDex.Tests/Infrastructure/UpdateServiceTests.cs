/*
 * Drives UpdateService against a small HTTP server on the loopback address. Each test signs a
 * manifest with a P-256 key and serves it as JSON, then checks several things: how a version check
 * reports status and signature, how a download is verified against the manifest, how a stored
 * installer result is taken once, and how versions compare. The service is given a map from key id
 * to public key, so a manifest whose SignatureKeyId is not in the map cannot verify.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalveDex.Infrastructure.Updates;

namespace DalveDex.Tests.Infrastructure;

public class UpdateServiceTests
{
    private static readonly byte[] Installer = Encoding.UTF8.GetBytes("installer bytes");

    /// <summary>Serves fixed files on 127.0.0.1 until disposed; anything else is 404.</summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener = new();
        public Dictionary<string, byte[]> Files { get; } = [];
        public Uri Address { get; }

        public LoopbackServer()
        {
            // Binding a TcpListener to port 0 lets the operating system pick a free port, which is
            // released at once so HttpListener can claim it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = new Uri($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add(Address.AbsoluteUri);
            listener.Start();
            // Requests are answered on a background task that looks up the path, minus its leading
            // slash, in Files, so "manifest.json" is served at the root. The loop ends when Close
            // makes GetContextAsync throw.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                    var found = Files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body);
                    context.Response.StatusCode = found ? 200 : 404;
                    if (found) await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// Builds a manifest for the fixed installer bytes with their real size and SHA-256 hex, then
    /// signs the text from UpdateSignature.Payload with ES256. Without a key passed in, a throwaway
    /// key signs it, so no key the service holds can verify it.
    /// </summary>
    private static UpdateManifest Manifest(string version, ECDsa? key = null)
    {
        var manifest = new UpdateManifest
        {
            Product = "BRIDADEX", Platform = "win-x64", Version = version, FileName = "setup.exe",
            Size = Installer.Length, Sha256 = Convert.ToHexString(SHA256.HashData(Installer)),
            ReleaseDate = "2025-01-31", SignatureAlgorithm = "ES256", SignatureKeyId = "test-1",
        };
        var signer = key ?? ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signature = signer.SignData(Encoding.UTF8.GetBytes(UpdateSignature.Payload(manifest)),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The payload was taken before Signature is set. The signature is stored as base64url
        // without padding: '=' is trimmed, and '+' and '/' become '-' and '_'.
        return manifest with { Signature = Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_') };
    }

    private static void Serve(LoopbackServer server, UpdateManifest manifest) =>
        server.Files["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    [Fact]
    public async Task A_signed_newer_manifest_is_offered_and_its_installer_downloaded()
    {
        using var temp = new TempFolder();
        using var server = new LoopbackServer();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Serve(server, Manifest("0.10.0", key));
        server.Files["setup.exe"] = Installer;
        using var updates = new UpdateService(server.Address, new Dictionary<string, ECDsa> { ["test-1"] = key }, temp.Path);

        var result = await updates.CheckForUpdatesAsync("0.9.3");
        Assert.Equal((UpdateStatus.UpdateAvailable, SignatureState.Valid, "0.10.0"), (result.Status, result.Signature, result.LatestVersion));

        var installer = await updates.DownloadAsync(result.Manifest!);
        Assert.Equal(Path.Combine(temp.Path, "setup.exe"), installer);
        Assert.Equal(Installer, File.ReadAllBytes(installer));

        Assert.Equal(UpdateStatus.UpToDate, (await updates.CheckForUpdatesAsync("0.10.0.0")).Status);
    }

    [Fact]
    public async Task A_manifest_is_refused_without_its_key_or_once_altered()
    {
        using var temp = new TempFolder();
        using var server = new LoopbackServer();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signed = Manifest("9.0.0", key);

        // The program embeds no key yet: nothing it is served can verify.
        Serve(server, signed);
        using (var unkeyed = new UpdateService(server.Address, new Dictionary<string, ECDsa>(), temp.Path))
        {
            var refused = await unkeyed.CheckForUpdatesAsync("1.0.0");
            Assert.Equal((UpdateStatus.Error, SignatureState.Unsupported), (refused.Status, refused.Signature));
            Assert.Null(refused.Manifest);
        }

        using var keyed = new UpdateService(server.Address, new Dictionary<string, ECDsa> { ["test-1"] = key }, temp.Path);
        // Replacing the hash with 64 zeros alters the signed content, so the signature no longer
        // matches.
        Serve(server, signed with { Sha256 = new string('0', 64) });
        Assert.Equal((UpdateStatus.Error, SignatureState.Invalid), Outcome(await keyed.CheckForUpdatesAsync("1.0.0")));
        // A removed signature is reported as NotSigned rather than Invalid.
        Serve(server, signed with { Signature = null });
        Assert.Equal((UpdateStatus.Error, SignatureState.NotSigned), Outcome(await keyed.CheckForUpdatesAsync("1.0.0")));
        // Even a trailing newline in Version breaks the signature, so the payload covers the exact
        // field text.
        Serve(server, signed with { Version = "9.0.0\n" });
        Assert.Equal((UpdateStatus.Error, SignatureState.Invalid), Outcome(await keyed.CheckForUpdatesAsync("1.0.0")));
    }

    private static (UpdateStatus, SignatureState) Outcome(UpdateCheckResult result) => (result.Status, result.Signature);

    [Fact]
    public async Task An_installer_that_does_not_match_the_manifest_is_discarded()
    {
        using var temp = new TempFolder();
        using var server = new LoopbackServer();
        // The body differs from Installer in one byte but has the same length, so only the hash
        // check can catch it. The empty key map does not matter here, because DownloadAsync is
        // checked against the manifest passed in.
        server.Files["setup.exe"] = Encoding.UTF8.GetBytes("installer bytez");
        using var updates = new UpdateService(server.Address, new Dictionary<string, ECDsa>(), temp.Path);

        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(Manifest("2.0.0")));
        // The rejected download leaves no file behind in the download folder.
        Assert.Empty(Directory.GetFiles(temp.Path));
    }

    [Fact]
    public async Task No_server_is_offline_and_a_missing_manifest_is_an_error()
    {
        using var temp = new TempFolder();
        Uri address;
        // While the server runs, the missing manifest.json gets a 404, which counts as Error.
        // After disposal nothing listens at that address, which counts as Offline.
        using (var server = new LoopbackServer())
        {
            using var updates = new UpdateService(server.Address, new Dictionary<string, ECDsa>(), temp.Path);
            Assert.Equal(UpdateStatus.Error, (await updates.CheckForUpdatesAsync("1.0")).Status);
            address = server.Address;
        }

        using var closed = new UpdateService(address, new Dictionary<string, ECDsa>(), temp.Path);
        Assert.Equal(UpdateStatus.Offline, (await closed.CheckForUpdatesAsync("1.0")).Status);
    }

    [Fact]
    public void The_last_installer_result_is_read_once()
    {
        using var temp = new TempFolder();
        // No server is contacted in this test, which only calls TakeLastUpdateResult on the given
        // folder.
        using var updates = new UpdateService(new Uri("http://127.0.0.1:9/"), new Dictionary<string, ECDsa>(), temp.Path);
        Assert.Null(updates.TakeLastUpdateResult());

        // Surrounding whitespace and CRLF are tolerated, and 1603 comes back as a failed result
        // carrying that code. Taking the result consumes it, so the next call gives null.
        temp.File("last-update-result.txt", "1603\r\n");
        var failed = updates.TakeLastUpdateResult();
        Assert.Equal((false, 1603), (failed!.Succeeded, failed.ExitCode));
        Assert.Null(updates.TakeLastUpdateResult());

        temp.File("last-update-result.txt", "0");
        Assert.True(updates.TakeLastUpdateResult()!.Succeeded);
    }

    [Theory]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080/")]
    [InlineData("http://updates.example/", UpdateService.ProductionServer)]
    public void The_update_server_setting_allows_plain_http_only_on_loopback(string setting, string expected)
    {
        var previous = Environment.GetEnvironmentVariable("BRIDADEX_UPDATE_SERVER");
        Environment.SetEnvironmentVariable("BRIDADEX_UPDATE_SERVER", setting);
        // The environment variable is process-wide, so it is restored in finally for the tests
        // that follow.
        try
        {
            Assert.Equal(expected, UpdateService.Server().AbsoluteUri);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRIDADEX_UPDATE_SERVER", previous);
        }
    }

    [Fact]
    public void Versions_compare_by_number_not_text()
    {
        Assert.True(VersionComparer.IsNewer("0.9.0.0", "0.10.0.0"));
        Assert.False(VersionComparer.IsNewer("1.2", "1.2.0.0"));
        Assert.True(VersionComparer.IsNewer(null, "0.0.1"));
        Assert.False(VersionComparer.IsNewer("1.0.1", "1.0.x"));
    }
}
