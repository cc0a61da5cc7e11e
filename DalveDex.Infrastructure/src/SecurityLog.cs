using System.Collections.Concurrent;

namespace DalveDex.Infrastructure;

/// <summary>Bounded security audit log.</summary>
public static class SecurityLog
{
    /// <summary>
    /// 256 KiB, that is 262,144 bytes.
    /// </summary>
    private const long MaximumBytes = 256 * 1024;
    private static readonly ConcurrentQueue<string> Recent = new();
    private static readonly object FileLock = new();

    public static string? PathOverride { get; set; }

    public static IReadOnlyCollection<string> Events => Recent.ToArray();

    /// <summary>
    /// Appends one line (UTC time, event id, detail) to the log under the user's Logs folder, or
    /// <see cref="PathOverride"/>. A file that would grow past <see cref="MaximumBytes"/> is moved
    /// aside to "<c>.1</c>" first, replacing the previous one.
    /// </summary>
    public static void Record(string id, string detail)
    {
        var line = $"{DateTimeOffset.UtcNow:O} {Sanitise(id)} {Sanitise(detail)}{Environment.NewLine}";
        Recent.Enqueue(line.TrimEnd());
        var path = PathOverride ?? System.IO.Path.Combine(AppPaths.CreateDefault().Logs, "security.log");
        lock (FileLock)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
            if (File.Exists(path) && new FileInfo(path).Length + System.Text.Encoding.UTF8.GetByteCount(line) > MaximumBytes)
            {
                File.Move(path, path + ".1", true);
            }

            File.AppendAllText(path, line);
        }
    }

    /// <summary>
    /// Line breaks become spaces so one event stays on one line, and the result is cut to 300
    /// characters; null becomes empty.
    /// </summary>
    private static string Sanitise(string text) => (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ') is { Length: > 300 } cleaned
        ? cleaned[..300] : (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
}
