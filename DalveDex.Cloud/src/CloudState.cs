using System.Security.Cryptography;
using System.Text.Json;

namespace DalveDex.Cloud;

/// <summary>
/// The device side of BRIDADEX Cloud, kept in one folder: the session token, sealed with an
/// <see cref="ISecretProtector"/>, and a plain map of local file to cloud project. The gate only
/// stops two of the app's own threads writing the link map at once.
/// </summary>
public sealed class CloudState
{
    private readonly string folder;
    private readonly ISecretProtector protector;
    private readonly System.Threading.Lock gate = new System.Threading.Lock();

    public CloudState(string folder, ISecretProtector protector)
    {
        this.folder = folder ?? throw new ArgumentNullException(nameof(folder));
        this.protector = protector ?? throw new ArgumentNullException(nameof(protector));
    }

    /// <summary>Where the cloud-version backups of a changed project are kept.</summary>
    public string BackupFolder => Path.Combine(folder, "Backups");

    private string SessionPath => Path.Combine(folder, "session.dat");

    private string LinksPath => Path.Combine(folder, "links.json");

    /// <summary>The saved token and account, or null when signed out or when both cannot be read.</summary>
    public (string Token, CloudAccount Account)? LoadSession()
    {
        try
        {
            if (!File.Exists(SessionPath)) { return null; }
            // A session file that deserialises to null counts as signed out, the same as a missing
            // file.
            Session? session = JsonSerializer.Deserialize<Session>(protector.Unprotect(File.ReadAllBytes(SessionPath)));
            return session is null ? null : (session.Token, new CloudAccount(session.Email, session.Name));
        }
        catch (Exception exception) when (exception is IOException or JsonException or CryptographicException or UnauthorizedAccessException)
        {
            // A corrupt or stale session is the same as having none: the next sign-in replaces it.
            return null;
        }
    }

    public void SaveSession(string token, CloudAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        Directory.CreateDirectory(folder);
        WriteAtomically(SessionPath, protector.Protect(JsonSerializer.SerializeToUtf8Bytes(new Session(token, account.Email, account.Name))));
    }

    public void ClearSession()
    {
        // Signing out when no session was ever saved does nothing.
        if (File.Exists(SessionPath)) { File.Delete(SessionPath); }
    }

    /// <summary>Every link this device has made, including ones whose file has since been removed.</summary>
    public IReadOnlyList<CloudLink> Links
    {
        get
        {
            lock (gate)
            {
                try
                {
                    return !File.Exists(LinksPath)
                        ? new List<CloudLink>()
                        : JsonSerializer.Deserialize<List<CloudLink>>(File.ReadAllBytes(LinksPath)) ?? new List<CloudLink>();
                }
                catch (JsonException)
                {
                    // A link map that cannot be parsed reads as empty. The next Save then writes
                    // over it with only the new link.
                    return Array.Empty<CloudLink>();
                }
            }
        }
    }

    /// <summary>The link for a file, or null.</summary>
    public CloudLink? LinkFor(string localPath) => Links.FirstOrDefault(l => Same(l.LocalPath, localPath));

    /// <summary>The link of a cloud project whose local file still exists, matched by its cloud id, or null.</summary>
    public CloudLink? LinkOf(string projectId) => Links.FirstOrDefault(l => l.ProjectId == projectId && File.Exists(l.LocalPath));

    /// <summary>Set the link for its file, replacing any link already there.</summary>
    public void Save(CloudLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        lock (gate)
        {
            // Filtering by full path, ignoring case, keeps at most one link per file, so saving
            // again replaces the earlier link instead of adding a duplicate.
            List<CloudLink> links = [.. Links.Where(l => !Same(l.LocalPath, link.LocalPath)), link];
            Directory.CreateDirectory(folder);
            WriteAtomically(LinksPath, JsonSerializer.SerializeToUtf8Bytes(links, Options));
        }
    }

    public void Remove(string localPath)
    {
        lock (gate)
        {
            List<CloudLink> links = Links.Where(l => !Same(l.LocalPath, localPath)).ToList();
            Directory.CreateDirectory(folder);
            WriteAtomically(LinksPath, JsonSerializer.SerializeToUtf8Bytes(links, Options));
        }
    }

    /// <summary>Copy a project file into the backup folder, keeping the newest 20 of its backups.</summary>
    public string Backup(string localPath)
    {
        Directory.CreateDirectory(BackupFolder);
        string stem = Path.GetFileNameWithoutExtension(localPath);
        string destination = Path.Combine(BackupFolder, $"{stem} {DateTime.Now:yyyy-MM-dd HHmmss}{Path.GetExtension(localPath)}");
        // Two backups in the same second would share a name, so a counter is added from 2 upwards
        // until the name is free.
        for (int n = 2; File.Exists(destination); n++)
        {
            destination = Path.Combine(BackupFolder, $"{stem} {DateTime.Now:yyyy-MM-dd HHmmss} ({n}){Path.GetExtension(localPath)}");
        }
        File.Copy(localPath, destination);

        // Only this project's backups, so copies of another project are never swept away with them.
        foreach (FileInfo backup in new DirectoryInfo(BackupFolder).GetFiles(stem + " ????-??-?? ??????*")
            .OrderByDescending(f => f.CreationTimeUtc).Skip(20))
        {
            backup.Delete();
        }
        return destination;
    }

    /// <summary>Write through a temp file and rename, so a crash leaves the old copy intact.</summary>
    public static void WriteAtomically(string path, byte[] bytes)
    {
        string temporary = path + ".bridadex-new";
        File.WriteAllBytes(temporary, bytes);
        // The rename is the only step that touches the real file. If the write fails, only the
        // temp file is left and the old content stays readable.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Relative and absolute spellings of one file compare equal, ignoring case, so a link is found
    /// however the path was given.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private sealed record Session(string Token, string Email, string Name);
}
