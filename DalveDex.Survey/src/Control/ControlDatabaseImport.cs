using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// Turns exported geometry into a control database: one record per control,
/// named, classified, and citable as ground truth.
/// </summary>
/// <remarks>
/// Three decisions in this:
///
/// (a) A marker's name is text, and it sits on the layer that also holds the
///     data points, scattered anywhere. So labels and points are joined BY
///     ADJACENCY, and the label must actually read as a control by the
///     classification rules.
/// (b) A control that was moved or found twice appears twice, and the two
///     positions then disagree. That's a finding worth keeping, so
///     coincident copies COLLAPSE but every copy is counted, and a name
///     recorded at more than one position is flagged rather than silently
///     squashed.
/// (c) A control far away from the bulk of the others is flagged as
///     suspicious rather than dropped.
/// </remarks>
public static class ControlDatabaseImport
{
    /// <summary>Label within this distance of a point is that point's name.</summary>
    public const double MatchTolerance = 0.5;

    /// <summary>Two records this close are the same control (or a renumbering).</summary>
    public const double SamePosition = 0.01;

    /// <summary>
    /// A CSV of points: name, easting, northing, and height if present,
    /// anywhere after an optional header line.
    /// </summary>
    /// <remarks>
    /// Quoted names and coordinates that carry thousands separators are not
    /// supported. A header is recognised by its second field not parsing as
    /// a coordinate, so "Control, East, North" on the first line is skipped
    /// without special-casing the names.
    /// </remarks>
    public static (
        IReadOnlyList<SourcePoint> Points,
        IReadOnlyList<SourceLabel> Labels) FromCsv(
        IEnumerable<string> lines, out IReadOnlyList<string> problems)
    {
        ArgumentNullException.ThrowIfNull(lines);

        List<SourcePoint> points = [];
        List<SourceLabel> labels = [];
        List<string> failures = [];
        var lineNumber = 0;

        foreach (var line in lines)
        {
            lineNumber++;
            // Splitting before the blank check is harmless; a blank line is skipped either way and
            // never counts as a failure.
            var fields = line.Split(',', StringSplitOptions.TrimEntries);
            if (line.Trim().Length == 0)
            {
                continue;
            }

            // An empty first field means no name, so a row like ",100,200" is reported rather than
            // imported unnamed.
            if (fields.Length < 3 || fields[0].Length == 0)
            {
                failures.Add(string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"Line {lineNumber}: needs a name, an easting and a northing."));
                continue;
            }

            // Infinity and NaN parse as doubles, so they are rejected separately; a non-finite
            // coordinate would break the grid key and distance checks.
            if (!double.TryParse(
                    fields[1],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var easting) ||
                !double.TryParse(
                    fields[2],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var northing) ||
                !double.IsFinite(easting) || !double.IsFinite(northing))
            {
                // A header lands here: not a failure worth reporting on the
                // first line.
                if (lineNumber > 1)
                {
                    failures.Add(string.Create(
                        System.Globalization.CultureInfo.InvariantCulture,
                        $"Line {lineNumber}: \"{fields[0]}\" has no valid coordinate."));
                }

                continue;
            }

            // A missing, unparsable or non-finite height gives null rather than failing the row,
            // so a point without a height still imports.
            var height = fields.Length > 3 && double.TryParse(
                    fields[3],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var heightValue) && double.IsFinite(heightValue)
                ? heightValue
                : (double?)null;
            var position = new Coordinate(easting, northing, height);
            // Each CSV row gives a point and a label at the same position, so Build pairs them at
            // distance zero.
            points.Add(new SourcePoint(position, "CSV", "CSV"));
            labels.Add(new SourceLabel(fields[0], position, "CSV", "CSV"));
        }

        problems = failures;
        return (points, labels);
    }

    public static ControlDatabaseImportResult Build(
        IReadOnlyList<SourcePoint> points, IReadOnlyList<SourceLabel> labels)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(labels);

        // Spatial hash of the points, so a label doesn't scan every point
        // on site. Cell size well over the tolerance.
        const double cell = 5.0;
        var grid = new Dictionary<(long, long), List<int>>();
        for (var index = 0; index < points.Count; index++)
        {
            // Floor, not truncation, keeps negative coordinates in their own cell: -0.5 / 5 floors
            // to -1, not 0.
            var key = ((long)Math.Floor(points[index].Position.Easting / cell),
                (long)Math.Floor(points[index].Position.Northing / cell));
            if (!grid.TryGetValue(key, out var bucket))
            {
                grid[key] = bucket = [];
            }

            bucket.Add(index);
        }

        // Cells are 5 and the tolerance is 0.5, so the 3x3 block around the label's cell always
        // covers every point within tolerance.
        int? NearestPoint(Coordinate at)
        {
            var x = (long)Math.Floor(at.Easting / cell);
            var y = (long)Math.Floor(at.Northing / cell);
            int? best = null;
            var bestMetres = MatchTolerance;
            for (var dx = -1; dx <= 1; dx++)
            {
                for (var dy = -1; dy <= 1; dy++)
                {
                    foreach (var index in grid.GetValueOrDefault((x + dx, y + dy)) ?? [])
                    {
                        var metres = SurveyMath.HorizontalDistance(
                            at, points[index].Position).Metres;
                        // Starting at the tolerance and using <= means only points within 0.5
                        // count; on a tie the later index wins.
                        if (metres <= bestMetres)
                        {
                            best = index;
                            bestMetres = metres;
                        }
                    }
                }
            }

            return best;
        }

        var labelled = new HashSet<int>();
        List<(string Name, ControlClass Class, SourcePoint Point, SourceLabel Label)> named = [];
        List<RejectedLabel> rejected = [];
        List<RejectedLabel> unmatched = [];

        foreach (var label in labels)
        {
            var text = label.Text.Trim();
            if (text.Length == 0)
            {
                continue;
            }

            var control = ControlClassification.Classify(text);
            var near = NearestPoint(label.Position);
            // A point is counted as labelled even when its label fails classification, so
            // UnlabelledPoints counts only points with no text near them at all.
            if (near is { } nearest)
            {
                labelled.Add(nearest);
            }

            // Classification happens before matching so that non-control text far from any point
            // is dropped without a report.
            if (control is null)
            {
                // Text that points at a mark but isn't one.
                if (near is not null)
                {
                    rejected.Add(new RejectedLabel(
                        text, label.Position, label.Layer,
                        "Name does not classify as a control by the rules."));
                }

                continue;
            }

            if (near is null)
            {
                unmatched.Add(new RejectedLabel(
                    text, label.Position, label.Layer, "No point at the label's position."));
                continue;
            }

            named.Add((text, control, points[near.Value], label));
        }

        // One record per control position: coincident copies collapse and
        // are counted, and a name found at more than one position is flagged.
        List<ImportedControl> controls = [];
        var duplicatesCollapsed = 0;
        // Grouping is on the normalised name, so spellings that normalise alike are treated as one
        // control.
        foreach (var group in named.GroupBy(
                     value => value.Class.NormalizedName, StringComparer.Ordinal))
        {
            List<List<(string Name, ControlClass Class, SourcePoint Point, SourceLabel Label)>>
                copies = [];
            foreach (var value in group)
            {
                // Each copy is compared with the first record of each cluster only, so clustering
                // depends on input order when positions chain within 0.01.
                var existing = copies.FirstOrDefault(copy =>
                    SurveyMath.HorizontalDistance(copy[0].Point.Position, value.Point.Position)
                        .Metres < SamePosition);
                if (existing is null)
                {
                    copies.Add([value]);
                }
                else
                {
                    existing.Add(value);
                    // Counts only the records absorbed into a cluster; the first record of each
                    // cluster is not counted.
                    duplicatesCollapsed++;
                }
            }

            foreach (var copy in copies)
            {
                var (name, cls, point, label) = copy[0];
                controls.Add(new ImportedControl
                {
                    Name = name,
                    Class = cls,
                    Position = point.Position,
                    SourceLayer = point.Layer,
                    SourceEntityType = point.EntityType + "+" + label.EntityType,
                    Copies = copy.Count,
                    Issue = copies.Count > 1 ? ControlIssue.Conflict : ControlIssue.None,
                });
            }
        }

        // A control far outside the bulk of the others is flagged. The bulk
        // is the range with the extreme percent trimmed at each end, and the
        // slack either side is that range's width, at least 1000.
        if (controls.Count >= 20)
        {
            var easts = controls.Select(c => c.Position.Easting).Order().ToArray();
            var norths = controls.Select(c => c.Position.Northing).Order().ToArray();
            // Trim one percent each end, but always at least one value: with 250 controls edge is
            // 2, so the 3rd smallest and 3rd largest bound the bulk.
            var edge = Math.Max(1, easts.Length / 100);
            var minEast = easts[edge];
            var maxEast = easts[^(1 + edge)];
            var minNorth = norths[edge];
            var maxNorth = norths[^(1 + edge)];
            // The slack is at least 1000, so a tight site of 50 by 50 still allows 1000 either
            // side before flagging.
            var slackE = Math.Max(1000, maxEast - minEast);
            var slackN = Math.Max(1000, maxNorth - minNorth);
            for (var index = 0; index < controls.Count; index++)
            {
                var at = controls[index].Position;
                // Conflicting controls keep that flag; a record is never both Conflict and
                // Suspicious.
                if (controls[index].Issue == ControlIssue.None &&
                    (at.Easting < minEast - slackE || at.Easting > maxEast + slackE ||
                     at.Northing < minNorth - slackN || at.Northing > maxNorth + slackN))
                {
                    controls[index] = controls[index] with { Issue = ControlIssue.Suspicious };
                }
            }
        }

        // Rounding to two decimals groups positions within about a centimetre, matching
        // SamePosition, though points across a rounding boundary fall apart.
        var shared = controls
            .GroupBy(c => (Math.Round(c.Position.Easting, 2), Math.Round(c.Position.Northing, 2)))
            .Where(g => g.Select(c => c.Class.NormalizedName).Distinct().Count() > 1)
            .Select(g => string.Join(" = ", g.Select(c => c.Name).Distinct()))
            .ToList();

        return new ControlDatabaseImportResult
        {
            Controls = controls.OrderBy(c => c.Class.Order)
                    .ThenBy(c => c.Class.Family, StringComparer.Ordinal)
                    .ThenBy(c => c.Class.NormalizedName, StringComparer.Ordinal)
                    .ToList(),
            Unclassified = rejected
                .DistinctBy(u => (ControlClassification.Normalize(u.Text),
                    Math.Round(u.Position.Easting, 2), Math.Round(u.Position.Northing, 2)))
                .ToList(),
            Unmatched = unmatched,
            DuplicatesCollapsed = duplicatesCollapsed,
            SharedCoordinates = shared,
            UnlabelledPoints = points.Select((p, i) => i).Count(i => !labelled.Contains(i)),
            Layers = controls.GroupBy(c => c.SourceLayer)
                .ToDictionary(g => g.Key, g => g.Count()),
        };
    }
}
