/*
 * Keeps the licence token and the last-seen time as text in two files under one folder. Each write
 * creates the folder first, and a missing file reads as nothing stored.
 */
using System.Globalization;

namespace DalveDex.Licensing;

/// <summary>The token and the last-seen time, each in a file of its own under one folder.</summary>
public sealed class FileLicenseStore : ILicenseStore
{
    private readonly string folder;

    /// <summary>A null folder means LocalApplicationData under BRIDADEX\License.</summary>
    public FileLicenseStore(string? folder)
    {
        this.folder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIDADEX", "License");
    }

    private string TokenPath => Path.Combine(folder, "license.token");

    private string LastSeenPath => Path.Combine(folder, "last-seen");

    /// <summary>
    /// A file that holds only whitespace reads as no token, the same as a missing file.
    /// </summary>
    public string? ReadToken() =>
        File.Exists(TokenPath) && File.ReadAllText(TokenPath).Trim() is { Length: > 0 } token ? token : null;

    public void WriteToken(string token)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(TokenPath, token);
    }

    public void DeleteToken()
    {
        if (File.Exists(TokenPath)) File.Delete(TokenPath);
    }

    /// <summary>
    /// Parsing with the invariant culture and RoundtripKind reads back the round-trip "O" text that
    /// WriteLastSeen writes, offset included; text that does not parse reads as null.
    /// </summary>
    public DateTimeOffset? ReadLastSeen() =>
        File.Exists(LastSeenPath) && DateTimeOffset.TryParse(File.ReadAllText(LastSeenPath).Trim(),
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var seen)
            ? seen
            : null;

    public void WriteLastSeen(DateTimeOffset lastSeen)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(LastSeenPath, lastSeen.ToString("O", CultureInfo.InvariantCulture));
    }
}
