/*
 * Rebuilds a parcel from the start item and the ticked leg items of a review list, and returns the
 * corner items it implies. Build calls it for the first rebuild, and the same call can run again
 * on edited items. The checks run in order: a parsable start, every ticked leg readable, at least
 * three legs, and consecutive stations connecting. The first failure returns no parcel and no
 * corners, only messages.
 */
using System.Globalization;
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Recognition;

/// <summary>
/// A parcel rebuilt from the legs of a boundary description, together with the
/// corners it implies (which the dialog lists beside the legs).
/// </summary>
public sealed record TraverseRebuild(
    ReconstructedParcel? Parcel,
    IReadOnlyList<ImportItem> Corners,
    IReadOnlyList<string> Messages);

/// <summary>
/// Rebuilds the polygon from the items the surveyor has looked at: the starting
/// coordinate and the accepted legs, in the order they read the boundary.
/// </summary>
public static class TraverseRebuilder
{
    public static TraverseRebuild Rebuild(
        IEnumerable<ImportItem> items,
        double? statedAreaSquareMetres,
        double closingToleranceShare)
    {
        ArgumentNullException.ThrowIfNull(items);

        var all = items.ToList();
        var messages = new List<string>();
        var start = all.FirstOrDefault(i => i.Kind == ImportItemKind.Start);
        // Only the first Start item counts; if it is missing or its value does not parse as
        // easting,northing, the rebuild stops.
        if (start is null || !PlotSession.TryParsePoint(start.Value, out var origin))
        {
            messages.Add("There is no starting coordinate (easting,northing), so the parcel cannot be placed. Type it in the Starting coordinate row; BRIDADEX will not guess it.");
            return new TraverseRebuild(null, Array.Empty<ImportItem>(), messages);
        }

        var legs = new List<BearingDistance>();
        var legNumber = 0;
        var unreadable = 0;
        foreach (var item in all.Where(i => i.Kind == ImportItemKind.Annotation && i.Key == "LEG"))
        {
            // Legs are counted before the tick check, so message numbers match each leg's position
            // among all legs, unticked ones included.
            legNumber++;
            if (!item.Accept)
            {
                continue;
            }

            if (PlanInterpreter.TryParseLeg(item.Value, out var leg))
            {
                // Station names come from the item and override whatever the parsed text carried.
                legs.Add(leg with { FromStation = item.FromStation, ToStation = item.ToStation });
            }
            else
            {
                unreadable++;
                messages.Add($"Leg {legNumber} ('{item.Value}') is not a readable bearing and distance. Correct it, or untick it if it is not part of the parcel.");
            }
        }

        // One unreadable ticked leg blocks the whole rebuild, even if three good legs remain.
        if (unreadable > 0)
        {
            return new TraverseRebuild(null, Array.Empty<ImportItem>(), messages);
        }

        if (legs.Count < 3)
        {
            messages.Add($"A parcel needs at least three legs; {legs.Count} accepted. Tick the legs read from the plan, or correct the ones that were misread.");
            return new TraverseRebuild(null, Array.Empty<ImportItem>(), messages);
        }

        // A connected description repeats the previous station at each leg's
        // start. If the stations do not connect, the description is ambiguous
        // and no parcel is built from it.
        for (var i = 1; i < legs.Count; i++)
        {
            // Stations are compared only when both are known, ignoring case. B followed by b
            // connects, B followed by C stops, and a missing name on either side is passed over.
            var previous = legs[i - 1].ToStation;
            var current = legs[i].FromStation;
            if (previous is not null && current is not null &&
                !string.Equals(previous, current, StringComparison.OrdinalIgnoreCase))
            {
                messages.Add($"Leg {i + 1} starts at {current}, but the previous leg ends at {previous}. Check the station sequence before plotting.");
                return new TraverseRebuild(null, Array.Empty<ImportItem>(), messages);
            }
        }

        // A null result returns only the messages gathered so far, which may be none.
        var parcel = ParcelReconstructor.FromTraverse(origin, legs, statedAreaSquareMetres, closingToleranceShare);
        if (parcel is null)
        {
            return new TraverseRebuild(null, Array.Empty<ImportItem>(), messages);
        }

        messages.AddRange(parcel.Messages);

        // Corners are pre-ticked only when the start and every ticked leg need no verification and
        // have no problem.
        var placeable = !start.NeedsVerification
            && all.Where(i => i.Kind == ImportItemKind.Annotation && i.Key == "LEG" && i.Accept)
                  .All(i => !i.NeedsVerification && i.Problem.Length == 0);

        var corners = new List<ImportItem>();
        foreach (var point in parcel.Points)
        {
            // Computed corners are marked Derived, which makes Accept report closure figures, and
            // Verified; the parcel's confidence and method become their confidence and evidence.
            corners.Add(new ImportItem(
                ImportItemKind.Point, point.Id, $"Corner {point.Id}",
                string.Create(CultureInfo.InvariantCulture, $"{point.Position.Easting:R},{point.Position.Northing:R}"),
                parcel.Confidence, ValueSource.Computed, parcel.Method)
            {
                Derived = true,
                Verified = true,
                Accept = placeable,
            });
        }

        return new TraverseRebuild(parcel, corners, messages);
    }
}
