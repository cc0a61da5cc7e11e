using DalveDex.CRS;
using DalveDex.Survey.Control;

namespace DalveDex.Data.ControlDatabase;

/// <summary>User-reviewable duplicate records, without changing original data.</summary>
public sealed record ControlDuplicateGroup(string Reason, string Crs, IReadOnlyList<ControlRecord> Records);

/// <summary>Finds candidate duplicates using the archive's practical rules.</summary>
public static class ControlDuplicateReview
{
    /// <summary>
    /// Finds exact same CRS/easting/northing copies and same-named copies.
    /// It never edits or removes either record; the UI presents the review.
    /// </summary>
    public static IReadOnlyList<ControlDuplicateGroup> Find(IEnumerable<ControlRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        var results = new List<ControlDuplicateGroup>();
        // Records without a CRS or with "Not set" are skipped; names the registry knows are
        // grouped by their canonical name so aliases fall into one group.
        foreach (var byCrs in records.Where(r => !string.IsNullOrWhiteSpace(r.Crs) && !string.Equals(r.Crs.Trim(), "Not set", StringComparison.OrdinalIgnoreCase))
            .GroupBy(r => CrsRegistry.Default.Find(r.Crs)?.Name ?? r.Crs.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            // Exact position duplicates.
            foreach (var byPosition in byCrs.Where(r => r.Position.IsValid).GroupBy(r => (r.Easting, r.Northing)))
            {
                var exact = byPosition.ToArray();
                if (exact.Length > 1) results.Add(new ControlDuplicateGroup("Same horizontal coordinates", byCrs.Key, exact));
            }

            // Same canonical name duplicated in the same CRS.
            foreach (var byName in byCrs.GroupBy(r => ControlClassification.Normalize(r.Name), StringComparer.Ordinal))
            {
                var copies = byName.ToArray();
                // A single record that the import marked as several copies is also reported, while
                // empty normalized names are never grouped.
                if (byName.Key.Length > 0 && (copies.Length > 1 || copies[0].Copies > 1))
                    results.Add(new ControlDuplicateGroup("Repeated identifier", byCrs.Key, copies));
            }
        }
        return results;
    }
}
