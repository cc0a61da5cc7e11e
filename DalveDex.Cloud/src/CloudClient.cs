using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalveDex.Cloud;

/// <summary>Talks to BRIDADEX Cloud over HTTPS.</summary>
public sealed class CloudClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    private readonly HttpClient http;

    /// <summary>The cloud to use unless another server is configured.</summary>
    public const string ProductionServer = "https://cloud.dalvedex.example/";

    /// <summary>Talks to <paramref name="baseAddress"/>.</summary>
    /// <param name="handler">An HTTP handler, if any; without one a default connection is used.</param>
    public CloudClient(Uri baseAddress, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(baseAddress);
        // A supplied handler is not disposed by this client, so its owner can share it or reuse
        // it.
        http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        http.BaseAddress = baseAddress;
        http.Timeout = TimeSpan.FromSeconds(60);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BRIDADEX-Cloud/1");
    }

    /// <summary>The session token, once signed in.</summary>
    public string? Token { get; set; }

    /// <summary>The licence to present on each request, asked each time so renewal takes effect on the next try.</summary>
    public Func<string?>? LicenseToken { get; set; }

    /// <summary>Asked before each request so a rotating session key always signs the request actually sent.</summary>
    public Action? Authorise { get; set; }

    /// <summary>Where the cloud is: $BRIDADEX_CLOUD_SERVER, or BRIDADEX Cloud itself.</summary>
    public static Uri Server()
    {
        var configured = Environment.GetEnvironmentVariable("BRIDADEX_CLOUD_SERVER");
        // Plain HTTP is accepted only for a loopback host. Any other value, including an unset
        // variable, falls back to the production server.
        if (Uri.TryCreate(configured, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            return uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
        return new Uri(ProductionServer);
    }

    /// <summary>SHA-256 of a blob as lower-case hex, the form every response uses.</summary>
    public static string Sha256(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private async Task<CloudAccount> SignIn(
        string path, object body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        // Sign-in goes out anonymously because no token exists yet. Token is set only after a
        // successful answer is parsed.
        var answer = await Read<JsonElement>(await Transmit(request, false, anonymous: true, ct)
            .ConfigureAwait(false), ct).ConfigureAwait(false);
        Token = answer.GetProperty("token").GetString();
        var account = answer.GetProperty("account");
        return new CloudAccount(account.GetProperty("email").GetString()!,
            account.GetProperty("name").GetString()!);
    }

    /// <summary>Creates an account and signs in.</summary>
    public async Task<CloudAccount> RegisterAsync(string email, string name, string password, string device, CancellationToken ct)
        => await SignIn("api/v1/account/register", new { email, name, password, device }, ct).ConfigureAwait(false);

    /// <summary>Signs in and keeps the session token.</summary>
    public async Task<CloudAccount> SignInAsync(string email, string password, string device, CancellationToken ct)
        => await SignIn("api/v1/account/login", new { email, password, device }, ct).ConfigureAwait(false);

    /// <summary>Ends the session. A session already ended is not an error.</summary>
    public async Task SignOutAsync(CancellationToken ct)
    {
        // Token is cleared even if the logout request throws, so the client always ends signed out
        // locally.
        try
        {
            if (Token is not null)
                await Send(HttpMethod.Post, "api/v1/account/logout", null, ct).ConfigureAwait(false);
        }
        finally
        {
            Token = null;
        }
    }

    /// <summary>How much of the account is used.</summary>
    public async Task<CloudUsage> UsageAsync(CancellationToken ct)
        => await Read<CloudUsage>(await Send(HttpMethod.Get, "api/v1/account", null, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    /// <summary>Every project.</summary>
    public async Task<IReadOnlyList<CloudProject>> ProjectsAsync(CancellationToken ct)
        => await Read<List<CloudProject>>(await Send(HttpMethod.Get, "api/v1/projects", null, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    /// <summary>One project.</summary>
    public async Task<CloudProject> ProjectAsync(string id, CancellationToken ct)
        => await Read<CloudProject>(await Send(HttpMethod.Get, "api/v1/projects/" + Uri.EscapeDataString(id), null, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    /// <summary>Creates a new project with a name and optional metadata.</summary>
    public async Task<CloudProject> CreateProjectAsync(string name, IReadOnlyDictionary<string, string>? metadata, CancellationToken ct)
        => await Read<CloudProject>(await Send(HttpMethod.Post, "api/v1/projects",
            JsonContent.Create(new { name, metadata }), ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    /// <summary>Renames a project or replaces its metadata.</summary>
    public async Task<CloudProject> UpdateProjectAsync(string id, string? name, IReadOnlyDictionary<string, string>? metadata, CancellationToken ct)
    {
        // Only the fields that were given go into the PATCH body, so a null argument leaves that
        // field unchanged on the server rather than clearing it.
        var body = new Dictionary<string, object?>();
        if (name is not null) body["name"] = name;
        if (metadata is not null) body["metadata"] = metadata;
        return await Read<CloudProject>(await Send(HttpMethod.Patch, "api/v1/projects/" + Uri.EscapeDataString(id),
            JsonContent.Create(body), ct).ConfigureAwait(false), ct).ConfigureAwait(false);
    }

    /// <summary>Deletes a project.</summary>
    public async Task DeleteProjectAsync(string id, CancellationToken ct)
        => (await Send(HttpMethod.Delete, "api/v1/projects/" + Uri.EscapeDataString(id), null, ct).ConfigureAwait(false)).Dispose();

    /// <summary>Every kept version of a project.</summary>
    public async Task<IReadOnlyList<CloudVersion>> VersionsAsync(string id, CancellationToken ct)
        => await Read<List<CloudVersion>>(await Send(HttpMethod.Get, "api/v1/projects/" + Uri.EscapeDataString(id) + "/versions", null, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    /// <summary>
    /// Uploads the whole project file on top of <paramref name="baseVersion"/>. Returns the new version, or a conflict
    /// carrying the current head version (-1 if unknown) when someone else changed the project in the meantime.
    /// </summary>
    public async Task<CloudUpload> UploadAsync(string id, int baseVersion, byte[] content, string device, IReadOnlyDictionary<string, string>? metadata, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(content);
        using var body = new ByteArrayContent(content);
        body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        using var request = new HttpRequestMessage(HttpMethod.Put, "api/v1/projects/" + Uri.EscapeDataString(id) + "/content") { Content = body };
        // InvariantCulture keeps the version as plain digits, for example -1 and never a
        // culture-specific minus sign.
        request.Headers.Add("X-Base-Version", baseVersion.ToString(System.Globalization.CultureInfo.InvariantCulture));
        request.Headers.Add("X-Content-SHA256", Sha256(content));
        // Device and metadata travel in headers, so they are percent-escaped to keep non-ASCII
        // text and JSON punctuation within header-safe characters.
        request.Headers.Add("X-Device", Uri.EscapeDataString(device));
        if (metadata is not null)
            request.Headers.Add("X-Metadata", Uri.EscapeDataString(JsonSerializer.Serialize(metadata)));

        using var response = await Transmit(request, allowConflict: true, anonymous: false, ct).ConfigureAwait(false);
        var answer = await Read<JsonElement>(response, ct).ConfigureAwait(false);
        // The 409 body names the head version that moved past baseVersion. Without headVersion the
        // caller gets -1.
        if (response.StatusCode == HttpStatusCode.Conflict)
            return new CloudUpload(answer.TryGetProperty("headVersion", out var head) ? head.GetInt32() : -1,
                Conflict: true, Unchanged: false);
        return new CloudUpload(answer.GetProperty("version").GetInt32(),
            Conflict: false,
            Unchanged: answer.TryGetProperty("unchanged", out var unchanged) && unchanged.GetBoolean());
    }

    /// <summary>Downloads a version, and refuses bytes that are not what the cloud vouches for.</summary>
    public async Task<byte[]> DownloadAsync(string id, int version, CancellationToken ct)
    {
        using var response = await Send(HttpMethod.Get,
            $"api/v1/projects/{Uri.EscapeDataString(id)}/versions/{version}/content", null, ct).ConfigureAwait(false);
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        var claimed = response.Headers.TryGetValues("X-Content-SHA256", out var values) ? values.FirstOrDefault() : null;
        // A missing checksum header is treated the same as a mismatch. Hex case is ignored even
        // though Sha256 always produces lower case.
        if (claimed is null || !string.Equals(claimed, Sha256(bytes), StringComparison.OrdinalIgnoreCase))
            throw new CloudException("The download was damaged in transit. Try again.");
        return bytes;
    }

    /// <summary>Restores a version and returns the version number it becomes.</summary>
    public async Task<int> RestoreAsync(string id, int version, string device, CancellationToken ct)
    {
        var answer = await Read<JsonElement>(await Send(HttpMethod.Post,
            "api/v1/projects/" + Uri.EscapeDataString(id) + "/restore",
            JsonContent.Create(new { version, device }), ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        return answer.GetProperty("version").GetInt32();
    }

    /// <summary>
    /// This takes ownership of the response and disposes it whether or not parsing succeeds.
    /// Malformed JSON is reported as offline rather than as a refusal.
    /// </summary>
    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken ct)
    {
        using (response)
            try
            {
                // The null-forgiving operator only silences the compiler. A literal JSON null body
                // still yields null for reference types.
                return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)!;
            }
            catch (JsonException caught)
            {
                throw new CloudOfflineException("BRIDADEX Cloud answered unexpectedly. Try again later.", caught);
            }
    }

    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        // Disposing the request also disposes the content handed in, so each content object serves
        // one call only.
        using var request = new HttpRequestMessage(method, path) { Content = content };
        return await Transmit(request, false, false, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every request funnels through here so the licence, session key and bearer token are applied
    /// in one place and failures become one of two exception kinds. A refusal throws; only success,
    /// or 409 when allowConflict is set, returns a response the caller must dispose.
    /// </summary>
    private async Task<HttpResponseMessage> Transmit(HttpRequestMessage request, bool allowConflict, bool anonymous, CancellationToken ct)
    {
        // Authorise runs before the licence and token are read, so whatever it changes is what
        // this request carries.
        Authorise?.Invoke();
        var licence = LicenseToken?.Invoke();
        if (!string.IsNullOrEmpty(licence))
        {
            // The header is removed before it is added because Headers.Add appends, and a request
            // built by the caller could already carry a licence value.
            request.Headers.Remove(CloudLicense.HeaderName);
            request.Headers.Add(CloudLicense.HeaderName, licence);
        }
        if (!anonymous)
        {
            // Signed-in calls fail locally with status 401 rather than sending a request the
            // server would refuse anyway.
            if (Token is null)
                throw new CloudException("Sign in to BRIDADEX Cloud first.") { Status = 401 };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }

        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException caught)
        {
            throw new CloudOfflineException("BRIDADEX Cloud cannot be reached. Your work is safe on this computer and will be synchronised when the connection returns.", caught);
        }
        catch (TaskCanceledException caught) when (!ct.IsCancellationRequested)
        {
            throw new CloudOfflineException("BRIDADEX Cloud did not answer in time. Your work is safe on this computer; try again later.", caught);
        }

        // Only UploadAsync passes allowConflict, so that a 409 reaches it with its JSON body still
        // readable.
        if (response.IsSuccessStatusCode || allowConflict && response.StatusCode == HttpStatusCode.Conflict)
            return response;

        using (response)
        {
            var reason = "BRIDADEX Cloud refused the request.";
            var licenceRefusal = false;
            try
            {
                // The error body is read only for its message and licence flag. A body that is not
                // JSON keeps the generic reason.
                var problem = await response.Content.ReadFromJsonAsync<JsonElement>(Json, ct).ConfigureAwait(false);
                if (problem.TryGetProperty("error", out var error))
                    if (error.GetString() is { Length: > 0 } text) reason = text;
                licenceRefusal = problem.TryGetProperty("licenseRequired", out var flag)
                                 && flag.ValueKind == JsonValueKind.True;
            }
            catch (JsonException) { }

            // The service is not refusing us; it is not answering, or it is degraded. Say that plainly and
            // route the work to the offline queue rather than pretending the account is wrong.
            if ((int)response.StatusCode >= 500 && response.StatusCode != HttpStatusCode.InsufficientStorage)
                throw new CloudOfflineException(
                    "BRIDADEX Cloud is temporarily unavailable. Your work is safe on this computer; it will be synchronised later.");

            // The token is dropped only when the session itself was refused. A 401 that asks for a
            // licence keeps the session, and an anonymous sign-in 401 has no session to drop.
            if (response.StatusCode == HttpStatusCode.Unauthorized && !anonymous && !licenceRefusal)
                Token = null;
            throw new CloudException(reason) { Status = (int)response.StatusCode, LicenseRequired = licenceRefusal };
        }
    }
}
