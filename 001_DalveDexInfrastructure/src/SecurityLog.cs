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
    /// Line breaks become spaces so one event stays on one line, and the result is cut to 300
    /// characters; null becomes empty.
    /// </summary>
    private static string Sanitise(string detail) => (detail ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ') is { Length: > 300 } cleaned
        ? cleaned[..300] : (detail ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
}
