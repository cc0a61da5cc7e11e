/*
 * Keeps a capped gallery of project files in project-hub.json under a root folder, loaded once by
 * the constructor. Every mutating method edits the in-memory list and then rewrites the whole file
 * through Save. Save swallows IO failures, so memory can run ahead of disk. Entries are keyed by
 * full path compared case-insensitively, and thumbnails are named from a hash of the path.
 */
using System.Linq;
using System.Text.Json;

namespace DalveDex.Infrastructure;

public sealed record HubProject(
    string Path,
    string Name,
    string Client,
    string Location,
    string Crs,
    string Paper,
    string Scale,
    DateTimeOffset LastOpened,
    DateTimeOffset Modified,
    bool Pinned)
{
    public bool Exists => File.Exists(Path);

    /// <summary>
    /// Blank or whitespace search text matches everything. Otherwise the trimmed text must occur,
    /// ignoring case, in the name, client, location or file name, so "  north " finds a project
    /// stored at C:\Jobs\North.ext.
    /// </summary>
    public bool Matches(string text) => string.IsNullOrWhiteSpace(text) ||
        new[] { Name, Client, Location, System.IO.Path.GetFileName(Path) }
            .Any(f => f.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>Local project gallery. Only paths, metadata and thumbnails are stored.</summary>
public sealed class ProjectHubCatalog
{
    private const int MaximumEntries = 60;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string file;
    private readonly List<HubProject> projects = [];

    public ProjectHubCatalog(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = root;
        file = System.IO.Path.Combine(root, "project-hub.json");
        ThumbnailFolder = System.IO.Path.Combine(root, "Thumbnails");
        Load();
    }

    public string Root { get; }
    public string ThumbnailFolder { get; }
    public IReadOnlyList<HubProject> Projects => projects;

    public IReadOnlyList<HubProject> Query(string search, HubSort sort)
    {
        // Pinned projects always come first, and the chosen sort only orders within the pinned and
        // unpinned groups. Any value other than Name or Modified falls back to most recently
        // opened.
        var filtered = projects.Where(p => p.Matches(search)).OrderByDescending(p => p.Pinned);
        var ordered = new List<HubProject>();
        IOrderedEnumerable<HubProject> tail = sort switch
        {
            HubSort.Name => filtered.ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase),
            HubSort.Modified => filtered.ThenByDescending(p => p.Modified),
            _ => filtered.ThenByDescending(p => p.LastOpened)
        };
        ordered.AddRange(tail);
        return ordered.AsReadOnly();
    }

    public void Record(HubProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // An existing entry's pin state wins over the incoming record, so re-recording a project
        // never changes whether it is pinned.
        var previous = Find(project.Path);
        projects.RemoveAll(p => Same(p.Path, project.Path));
        projects.Add(project with { Pinned = previous?.Pinned ?? project.Pinned });
        // Trimming drops the unpinned entry opened longest ago. When every entry is pinned nothing
        // can be dropped, and the list stays above 60.
        while (projects.Count > MaximumEntries)
        {
            var expired = projects.Where(p => !p.Pinned).MinBy(p => p.LastOpened);
            if (expired is null)
            {
                break;
            }

            projects.Remove(expired);
        }

        Save();
    }

    public void Adopt(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || Find(path) is not null)
        {
            return;
        }

        // A missing file gets DateTimeOffset.MinValue for both stamps, which puts it last under
        // the default opened-date sort.
        var stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTimeOffset.MinValue;
        projects.Add(new HubProject(
            path,
            System.IO.Path.GetFileNameWithoutExtension(path),
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            stamp,
            stamp,
            false));
        Save();
    }

    public void Pin(string path, bool pinned) => Change(path, p => p with { Pinned = pinned });

    public void Remove(string path)
    {
        if (projects.RemoveAll(p => Same(p.Path, path)) > 0)
        {
            Save();
        }
    }

    public void Relocate(string oldPath, string newPath) => Change(oldPath, p => p with { Path = newPath });

    public string Rename(string path, string newName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(newName);
        // Invalid file-name characters are removed rather than rejected, and the old extension is
        // kept, so renaming C:\Jobs\a.ext to "Plan/2" targets C:\Jobs\Plan2.ext.
        var clean = string.Concat(newName.Trim().Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
        var target = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path)!, clean + System.IO.Path.GetExtension(path));
        if (File.Exists(target))
        {
            throw new IOException($"A project named {clean} is already in that folder.");
        }
        File.Move(path, target);
        // The thumbnail name depends only on the path string. It is taken from the old path and
        // moved to the new path's name, overwriting any file already there.
        var thumbnail = ThumbnailPath(path);
        Change(path, p => p with { Path = target, Name = clean });
        if (File.Exists(thumbnail))
        {
            File.Move(thumbnail, ThumbnailPath(target), true);
        }

        return target;
    }

    /// <summary>
    /// Uppercases the path as given, without resolving it to a full path, hashes its UTF-8 bytes
    /// with SHA-256 and keeps the first 24 hex digits. Paths that differ only in case therefore
    /// share a thumbnail.
    /// </summary>
    public string ThumbnailPath(string path) => System.IO.Path.Combine(
        ThumbnailFolder,
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes((path ?? string.Empty).ToUpperInvariant()))).Substring(0, 24) + ".png");

    public HubProject? Find(string path) => projects.FirstOrDefault(p => Same(p.Path, path));
    /// <summary>
    /// Both paths are resolved to full paths before the comparison, so relative paths depend on the
    /// current directory.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(System.IO.Path.GetFullPath(a), System.IO.Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private void Change(string path, Func<HubProject, HubProject> change)
    {
        var index = projects.FindIndex(p => Same(p.Path, path));
        if (index >= 0)
        {
            projects[index] = change(projects[index]);
            Save();
        }
    }

    private void Load()
    {
        try
        {
            if (File.Exists(file))
            {
                var loaded = JsonSerializer.Deserialize<List<HubProject>>(File.ReadAllText(file));
                if (loaded is not null)
                {
                    // Entries with a blank path are dropped. A missing, unreadable or malformed
                    // file leaves the catalog empty.
                    projects.AddRange(loaded.Where(p => !string.IsNullOrWhiteSpace(p.Path)));
                }
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Root);
            File.WriteAllText(file, JsonSerializer.Serialize(projects, Json));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
