/*
 * Tracks whether the previous run ended cleanly. Begin writes a session.json marker naming the
 * open project and its recovery copy, and End deletes it. Unclean, called on the next start,
 * reports a marker that is still there. All three swallow file errors.
 */
using System.Text.Json;

namespace DalveDex.Infrastructure;

/// <summary>Marks an open session so an unclean shutdown and its recovery copy can be found on the next start.</summary>
public sealed class SessionRecovery(string root)
{
    private readonly string marker = System.IO.Path.Combine(root, "session.json");
    public string RecoveryFolder { get; } = System.IO.Path.Combine(root, "Recovery");

    public (string Original, string? Recovered)? Unclean()
    {
        try
        {
            // A missing or null marker means a clean shutdown. The recovery copy is reported only
            // if that file still exists.
            if (!File.Exists(marker) || JsonSerializer.Deserialize<Marker>(File.ReadAllText(marker)) is not { } marked)
            {
                return null;
            }

            return (marked.Original, marked.Recovered is not null && File.Exists(marked.Recovered) ? marked.Recovered : null);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public string RecoveryPath(string? original, string extension)
    {
        // The 12-digit hash of the uppercased full path keeps same-named projects from different
        // folders apart. For example, C:\Jobs\Site.ext with extension ".ext" gives
        // Site-<hash>.recovered.ext, while without an original every call returns the same Unsaved
        // project name.
        var id = original is null ? null : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(original).ToUpperInvariant()))).Substring(0, 12);
        var name = original is null ? "Unsaved project" : $"{System.IO.Path.GetFileNameWithoutExtension(original)}-{id}";
        return System.IO.Path.Combine(RecoveryFolder, $"{name}.recovered{extension}");
    }

    public void Begin(string? original, string recovered)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(marker)!);
            // Writing to a staged file and then moving it over the marker means a crash mid-write
            // leaves the old marker intact rather than a truncated one.
            var staged = marker + ".new";
            File.WriteAllText(staged, JsonSerializer.Serialize(new Marker(original, recovered)));
            File.Move(staged, marker, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void End()
    {
        try
        {
            if (File.Exists(marker))
            {
                File.Delete(marker);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record Marker(string? Original, string? Recovered);
}
