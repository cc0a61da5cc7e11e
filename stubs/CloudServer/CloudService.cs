// Stand-in for the cloud sync service that DalveDex.Cloud's CloudClient talks to and
// that can't be had here. It serves exactly the endpoints CloudClient calls, keeps accounts,
// sessions, projects and every kept version in memory (gone when it stops), and answers refusals
// with the body CloudClient reads: { "error", "licenseRequired" }. It listens on 127.0.0.1 only:
//   dotnet run --project stubs/CloudServer -- --port 5080      (--port 0 takes a free port)
// and the program is pointed at it with BRIDADEX_CLOUD_SERVER=http://127.0.0.1:5080/ .
// Project calls need a session and a licence token in the CloudLicense.HeaderName header that DalveDex.Licensing's
// LicenseValidator accepts against the program's public keys (LicensingConfiguration.PublicKeys(),
// none in this build), so every token is refused unless a test hands Build keys of its own.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using DalveDex.Cloud;
using DalveDex.Licensing;

namespace DalveDex.CloudServer;

public static class CloudService
{
    // The one plan this stand-in offers.
    private const long QuotaBytes = 1L << 30;
    private const long MaxFileBytes = 25L << 20;
    private const int KeepVersions = 50;

    private sealed record Account(string Email, string Name, byte[] Salt, byte[] Hash);
    private sealed record Stored(CloudVersion Version, byte[] Content);
    private sealed record Credentials(string? Email, string? Name, string? Password, string? Device);
    private sealed record NewProject(string? Name, Dictionary<string, string>? Metadata);
    private sealed record Restore(int Version, string? Device);

    private sealed class Project(string id, string owner, string name, Dictionary<string, string> metadata)
    {
        public string Id { get; } = id;
        public string Owner { get; } = owner;
        public string Name { get; set; } = name;
        public Dictionary<string, string> Metadata { get; set; } = metadata;
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
        public int HeadVersion { get; set; }
        public List<Stored> Versions { get; } = [];

        public Stored? Head => Versions.LastOrDefault(v => v.Version.Version == HeadVersion);

        public CloudProject Answer() => new(Id, Name, Metadata, HeadVersion, CreatedAt, UpdatedAt, Head?.Version);
    }

    /// <summary>The service, bound to 127.0.0.1 on --port (5080 unless given; 0 takes a free port).</summary>
    public static WebApplication Build(string[] args, IReadOnlyDictionary<string, string>? licenceKeys = null)
    {
        var validator = new LicenseValidator(licenceKeys ?? LicensingConfiguration.PublicKeys(), null);
        var builder = WebApplication.CreateSlimBuilder(args);
        int port = builder.Configuration.GetValue("port", 5080);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();

        var gate = new Lock();
        var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        var sessions = new Dictionary<string, string>();
        var projects = new Dictionary<string, Project>();

        static IResult Refuse(HttpStatusCode status, string error, bool licenseRequired = false)
            => Results.Json(new { error, licenseRequired }, statusCode: (int)status);

        static byte[] Hash(string password, byte[] salt)
            => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

        object Session(Account account)
        {
            string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            sessions[token] = account.Email;
            return new { token, account = new CloudAccount(account.Email, account.Name) };
        }

        string? Caller(HttpContext http)
        {
            string header = http.Request.Headers.Authorization.ToString();
            lock (gate)
                return header.StartsWith("Bearer ", StringComparison.Ordinal)
                       && sessions.TryGetValue(header["Bearer ".Length..], out string? email) ? email : null;
        }

        Project? Owned(HttpContext http, string id)
            => projects.TryGetValue(id, out Project? p) && p.Owner == Caller(http) ? p : null;

        IResult? Mint(Project project, byte[] content, string device, string note)
        {
            long used = projects.Values.Where(p => p.Owner == project.Owner).SelectMany(p => p.Versions).Sum(v => v.Content.LongLength);
            if (content.LongLength > MaxFileBytes)
                return Refuse(HttpStatusCode.RequestEntityTooLarge, "This project is larger than your plan allows.");
            if (used + content.LongLength > QuotaBytes)
                return Refuse(HttpStatusCode.InsufficientStorage, "Your BRIDADEX Cloud storage is full.");
            project.HeadVersion += 1;
            project.UpdatedAt = DateTimeOffset.UtcNow;
            project.Versions.Add(new Stored(new CloudVersion(project.HeadVersion, CloudClient.Sha256(content),
                content.LongLength, device, note, project.UpdatedAt), content));
            if (project.Versions.Count > KeepVersions) project.Versions.RemoveAt(0);
            return null;
        }

        app.MapPost("api/v1/account/register", (Credentials r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Email) || string.IsNullOrEmpty(r.Password))
                return Refuse(HttpStatusCode.BadRequest, "An email address and a password are required.");
            lock (gate)
            {
                if (accounts.ContainsKey(r.Email))
                    return Refuse(HttpStatusCode.Conflict, "An account with this email address already exists.");
                byte[] salt = RandomNumberGenerator.GetBytes(16);
                var account = accounts[r.Email] = new Account(r.Email, r.Name ?? string.Empty, salt, Hash(r.Password, salt));
                return Results.Ok(Session(account));
            }
        });

        app.MapPost("api/v1/account/login", (Credentials r) =>
        {
            lock (gate)
                return r.Email is not null && accounts.TryGetValue(r.Email, out Account? account)
                       && CryptographicOperations.FixedTimeEquals(account.Hash, Hash(r.Password ?? string.Empty, account.Salt))
                    ? Results.Ok(Session(account))
                    : Refuse(HttpStatusCode.Unauthorized, "The email address or password is not right.");
        });

        var signedIn = app.MapGroup("api/v1").AddEndpointFilter(async (context, next) =>
            Caller(context.HttpContext) is null
                ? Refuse(HttpStatusCode.Unauthorized, "Your BRIDADEX Cloud session has ended. Sign in again.")
                : await next(context));

        signedIn.MapPost("account/logout", (HttpContext http) =>
        {
            lock (gate) sessions.Remove(http.Request.Headers.Authorization.ToString()["Bearer ".Length..]);
            return Results.NoContent();
        });

        signedIn.MapGet("account", (HttpContext http) =>
        {
            string email = Caller(http)!;
            lock (gate)
            {
                var owned = projects.Values.Where(p => p.Owner == email).ToList();
                return Results.Ok(new CloudUsage(email, accounts[email].Name,
                    owned.SelectMany(p => p.Versions).Sum(v => v.Content.LongLength), QuotaBytes,
                    owned.Count, KeepVersions, MaxFileBytes));
            }
        });

        var licensed = signedIn.MapGroup("projects").AddEndpointFilter(async (context, next) =>
            !Licensed(validator, context.HttpContext.Request.Headers[CloudLicense.HeaderName])
                ? Refuse(HttpStatusCode.Forbidden, "BRIDADEX Cloud needs a licence that includes Cloud.", licenseRequired: true)
                : await next(context));

        licensed.MapGet("", (HttpContext http) =>
        {
            string email = Caller(http)!;
            lock (gate)
                return Results.Ok(projects.Values.Where(p => p.Owner == email).OrderBy(p => p.CreatedAt).Select(p => p.Answer()).ToList());
        });

        licensed.MapPost("", (HttpContext http, NewProject body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name))
                return Refuse(HttpStatusCode.BadRequest, "A project needs a name.");
            var project = new Project(Guid.NewGuid().ToString("N"), Caller(http)!, body.Name, body.Metadata ?? []);
            lock (gate) projects[project.Id] = project;
            return Results.Ok(project.Answer());
        });

        licensed.MapGet("{id}", (HttpContext http, string id) =>
        {
            lock (gate)
                return Owned(http, id) is { } project ? Results.Ok(project.Answer()) : Refuse(HttpStatusCode.NotFound, "There is no such project.");
        });

        licensed.MapPatch("{id}", (HttpContext http, string id, NewProject body) =>
        {
            lock (gate)
            {
                if (Owned(http, id) is not { } project) return Refuse(HttpStatusCode.NotFound, "There is no such project.");
                if (body.Name is not null) project.Name = body.Name;
                if (body.Metadata is not null) project.Metadata = body.Metadata;
                project.UpdatedAt = DateTimeOffset.UtcNow;
                return Results.Ok(project.Answer());
            }
        });

        licensed.MapDelete("{id}", (HttpContext http, string id) =>
        {
            lock (gate)
                return Owned(http, id) is not null && projects.Remove(id) ? Results.NoContent() : Refuse(HttpStatusCode.NotFound, "There is no such project.");
        });

        licensed.MapGet("{id}/versions", (HttpContext http, string id) =>
        {
            lock (gate)
                return Owned(http, id) is { } project
                    ? Results.Ok(project.Versions.Select(v => v.Version).Reverse().ToList())
                    : Refuse(HttpStatusCode.NotFound, "There is no such project.");
        });

        licensed.MapPut("{id}/content", async (HttpContext http, string id) =>
        {
            using var buffer = new MemoryStream();
            await http.Request.Body.CopyToAsync(buffer);
            byte[] content = buffer.ToArray();
            var headers = http.Request.Headers;
            if (!int.TryParse(headers["X-Base-Version"], out int baseVersion))
                return Refuse(HttpStatusCode.BadRequest, "X-Base-Version is missing.");
            if (!string.Equals(headers["X-Content-SHA256"], CloudClient.Sha256(content), StringComparison.OrdinalIgnoreCase))
                return Refuse(HttpStatusCode.BadRequest, "The upload was damaged in transit. Try again.");
            string device = Uri.UnescapeDataString(headers["X-Device"].ToString());
            string metadata = Uri.UnescapeDataString(headers["X-Metadata"].ToString());
            lock (gate)
            {
                if (Owned(http, id) is not { } project) return Refuse(HttpStatusCode.NotFound, "There is no such project.");
                if (baseVersion != project.HeadVersion)
                    return Results.Json(new { error = "Project changed in another location.", headVersion = project.HeadVersion },
                        statusCode: StatusCodes.Status409Conflict);
                if (project.Head?.Version.Sha256 == CloudClient.Sha256(content))
                    return Results.Ok(new { version = project.HeadVersion, unchanged = true });
                if (Mint(project, content, device, string.Empty) is { } refused) return refused;
                if (metadata.Length > 0) project.Metadata = JsonSerializer.Deserialize<Dictionary<string, string>>(metadata) ?? [];
                return Results.Ok(new { version = project.HeadVersion, unchanged = false });
            }
        });

        licensed.MapGet("{id}/versions/{version:int}/content", (HttpContext http, string id, int version) =>
        {
            lock (gate)
            {
                if (Owned(http, id)?.Versions.FirstOrDefault(v => v.Version.Version == version) is not { } stored)
                    return Refuse(HttpStatusCode.NotFound, "That version is not kept.");
                http.Response.Headers["X-Content-SHA256"] = stored.Version.Sha256;
                return Results.Bytes(stored.Content, "application/octet-stream");
            }
        });

        licensed.MapPost("{id}/restore", (HttpContext http, string id, Restore body) =>
        {
            lock (gate)
            {
                if (Owned(http, id) is not { } project) return Refuse(HttpStatusCode.NotFound, "There is no such project.");
                if (project.Versions.FirstOrDefault(v => v.Version.Version == body.Version) is not { } old)
                    return Refuse(HttpStatusCode.NotFound, "That version is not kept.");
                if (Mint(project, old.Content, body.Device ?? string.Empty, $"Restored from version {body.Version}") is { } refused) return refused;
                return Results.Ok(new { version = project.HeadVersion });
            }
        });

        return app;
    }

    /// <summary>
    /// A token the licence validator accepts: signed by one of the keys, not revoked, not past its
    /// expiry grace. The server checks it on the computer the licence names and for any version.
    /// </summary>
    private static bool Licensed(LicenseValidator validator, string? token)
    {
        LicenseState first = validator.Validate(token, string.Empty, DateTimeOffset.UtcNow, new Version(0, 0));
        LicenseState state = first.Claims is { } claims
            ? validator.Validate(token, claims.MachineId, DateTimeOffset.UtcNow, new Version(0, 0))
            : first;
        return state.Status is LicenseStatus.Valid or LicenseStatus.ExpiredGracePeriod;
    }
}
