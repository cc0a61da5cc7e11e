/*
 * Keeps a most-recent-first list of up to 10 project paths in recent-projects.json under the
 * application root. The list is loaded once at construction and rewritten in full after each
 * change that actually alters it. Read and write failures are swallowed, and a bad file on load
 * yields an empty list.
 */
using System.Text.Json;

namespace DalveDex.Infrastructure;

public sealed class RecentProjects
{
    private const int MaximumEntries = 10;
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    private readonly string path;
    private readonly List<string> entries = [];

    public RecentProjects(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        path = System.IO.Path.Combine(paths.Root, "recent-projects.json");
        Reload();
    }

    public IReadOnlyList<string> Entries => entries;

    public void Add(string projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            return;
        }

        // Duplicates are found by plain case-insensitive string comparison, not by resolving
        // paths. The path moves to the front, and the oldest entries past 10 fall off the end.
        entries.RemoveAll(entry => string.Equals(entry, projectPath, StringComparison.OrdinalIgnoreCase));
        entries.Insert(0, projectPath);
        while (entries.Count > MaximumEntries)
        {
            entries.RemoveAt(entries.Count - 1);
        }
        Persist();
    }

    public void Remove(string projectPath)
    {
        if (entries.RemoveAll(entry => string.Equals(entry, projectPath, StringComparison.OrdinalIgnoreCase)) != 0)
        {
            Persist();
        }
    }

    public void PruneMissing()
    {
        // Keeps only entries whose file exists right now, so paths on an unavailable drive are
        // dropped too.
        if (entries.RemoveAll(entry => !File.Exists(entry)) != 0)
        {
            Persist();
        }
    }

    private void Reload()
    {
        entries.Clear();
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            var loaded = JsonSerializer.Deserialize<string[]>(File.ReadAllText(path));
            if (loaded is not null)
            {
                entries.AddRange(loaded.Where(entry => !string.IsNullOrWhiteSpace(entry)));
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            entries.Clear();
        }
    }

    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(entries, SerializerOptions));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
