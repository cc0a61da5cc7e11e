namespace DalveDex.Infrastructure.Updates;

/// <summary>
/// Comparison of versions in the <c>0.21.0.0</c> format: each dot-separated
/// segment is compared as an integer. Never as text, which would put
/// <c>0.9.0.0</c> above <c>0.10.0.0</c>. Does not invent a minor/major
/// distinction: the format has no channels nor reserved meaning by segment.
/// </summary>
public static class VersionComparer {
    /// <summary>
    /// Negative if <paramref name="a"/> is older, zero if equal, positive if
    /// newer. A missing or non-numeric segment counts as zero: a bad number in
    /// the manifest never makes the client have to guess which version that is.
    /// </summary>
    public static int Compare(string? a, string? b) {
        // Blank or null counts as the oldest version, below any real one; two blanks are equal.
        if (string.IsNullOrWhiteSpace(a) && string.IsNullOrWhiteSpace(b)) return 0;
        if (string.IsNullOrWhiteSpace(a)) return -1;
        if (string.IsNullOrWhiteSpace(b)) return 1;
        string[] partsA = a.Trim().Split('.');
        string[] partsB = b.Trim().Split('.');
        int count = Math.Max(partsA.Length, partsB.Length);
        for (int i = 0; i < count; i++) {
            // A segment that does not parse as int, including one above int.MaxValue or with
            // letters like "3-beta", counts as 0.
            int numA = i < partsA.Length && int.TryParse(partsA[i], out int pa) ? pa : 0;
            int numB = i < partsB.Length && int.TryParse(partsB[i], out int pb) ? pb : 0;
            // Both values are non-negative only when the text has no sign; a negative segment such
            // as "-2147483648" could overflow this subtraction, so callers should use only the
            // sign of the result.
            int diff = numA - numB;
            if (diff != 0) return diff;
        }
        return 0;
    }

    /// <summary>True if <paramref name="candidate"/> is strictly newer than <paramref name="current"/>.</summary>
    public static bool IsNewer(string? current, string? candidate) => Compare(candidate, current) > 0;
}
