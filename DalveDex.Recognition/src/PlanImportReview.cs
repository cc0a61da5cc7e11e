/*
 * Turns a file analysis into the review items and messages the dialog shows, then reduces the
 * reviewed list to what gets imported. Build interprets the page with the most text and takes one
 * of three routes. Read corner rows become points, or a start coordinate plus bearing-and-distance
 * legs are rebuilt into corners by TraverseRebuilder, or nothing is placed and the user is told to
 * calibrate. Coordinate callouts and a reference picture are added as separate items. Accept later
 * reads the same Items, after the user has ticked, edited or verified them, and keeps only what
 * passes its gates.
 */
using System.Globalization;
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Recognition;

/// <summary>
/// Everything the review dialog needs: what was read, what it means, the
/// parcel it builds and the model it would create, with confidence attached
/// to every figure so that nothing is committed silently.
/// </summary>
public sealed class PlanImportReview
{
    public PlanImportReview(
        PlanFileAnalysis analysis,
        PlanInterpretation interpretation,
        ReconstructedParcel? parcel,
        IReadOnlyList<ImportItem> items,
        IReadOnlyList<string> messages)
    {
        Analysis = analysis;
        Interpretation = interpretation;
        Parcel = parcel;
        Items = items;
        Messages = messages;
    }

    public PlanFileAnalysis Analysis { get; }
    public PlanInterpretation Interpretation { get; }
    public ReconstructedParcel? Parcel { get; }
    public IReadOnlyList<ImportItem> Items { get; }
    public IReadOnlyList<string> Messages { get; }

    public static PlanImportReview Build(PlanFileAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        // Copied so that appending messages leaves analysis.Warnings unchanged.
        var messages = new List<string>(analysis.Warnings);
        // An analysis error ends the build at once: the review keeps the warnings, adds the error
        // last, and has an empty interpretation, no parcel and no items.
        if (analysis.Error is not null)
        {
            messages.Add(analysis.Error);
            return new PlanImportReview(analysis, new PlanInterpretation(
                Array.Empty<TextLine>(), Array.Empty<ExtractedField>(),
                Array.Empty<RecognisedCoordinate>(), Array.Empty<BearingDistance>()),
                null, Array.Empty<ImportItem>(), messages);
        }

        // Interpret the page with the most text.
        var page = analysis.Pages.OrderByDescending(p => p.Texts.Count).First();
        // OrderByDescending is stable, so when pages tie on text count the earliest one is
        // interpreted; its notes join the messages after the reader's warnings.
        var interpretation = PlanInterpreter.Interpret(page.Texts);
        foreach (var note in page.Notes)
        {
            messages.Add(note);
        }

        var items = new List<ImportItem>();

        // ---- Fields -------------------------------------------------------
        foreach (var field in interpretation.Fields)
        {
            items.Add(new ImportItem(
                ImportItemKind.Field, field.Key, field.Label, field.Value,
                field.Confidence, field.Source, field.Evidence));
        }

        // ---- Geometry -------------------------------------------------------
        var stated = interpretation.Fields.FirstOrDefault(f => f.Key == "Area");
        // The stated area, when an Area field was read, feeds both the coordinate and the traverse
        // reconstruction; with no such field it is null.
        var area = stated is null ? null : ParcelReconstructor.ParseArea(stated.Value);

        // Rows whose Id starts with CALLOUT are labels on the drawing, not corners, while rows
        // with no Id still count as corners; the same filter builds the row list below.
        var parcel = ParcelReconstructor.FromCoordinates(
            interpretation.Coordinates
                .Where(c => c.Record.Id?.StartsWith("CALLOUT", StringComparison.Ordinal) != true)
                .ToList(), area);

        var cornerRows = interpretation.Coordinates
            .Where(c => c.Record.Id?.StartsWith("CALLOUT", StringComparison.Ordinal) != true)
            .ToList();
        // Read corners are used when there are at least three, or when there are some and no legs.
        // For example, 2 corners with 4 legs go to the traverse branch, 2 corners with no legs
        // stay here, and 5 corners with 4 legs stay here. The FromCoordinates parcel is kept in
        // this branch and the last one, and is replaced by the traverse result in the leg branch.
        if (cornerRows.Count > 0 && (cornerRows.Count >= 3 || interpretation.Legs.Count == 0))
        {
            // Measured (or mixed) corners: trust them, and say what is missing.
            if (parcel is not null)
            {
                // The reconstruction's messages are shown only when the read corners are used, not
                // when legs take over.
                messages.AddRange(parcel.Messages);
            }

            for (var c = 0; c < cornerRows.Count; c++)
            {
                var coordinate = cornerRows[c];
                // A missing Id becomes a placeholder numbered by position among the corner rows,
                // so a third row with no Id is named P3.
                var station = coordinate.Record.Id ?? $"P{c + 1}";
                if (coordinate.Record.Id is null)
                {
                    messages.Add(
                        $"No station identifier was read for source row {coordinate.Record.LineNumber}. " +
                        $"{station} is a placeholder; verify or correct its name against the document.");
                }

                // Written as E,N in invariant round-trip form, the comma-separated text Accept
                // parses back into a point; it is empty when either ordinate was not read.
                var raw = coordinate.Record.X is not null && coordinate.Record.Y is not null
                    ? string.Create(CultureInfo.InvariantCulture,
                        $"{coordinate.Record.X:R},{coordinate.Record.Y:R}")
                    : string.Empty;

                // The last row counts as a closing repeat only with more than three rows, the
                // first row's Id and exactly equal X and Y. A,B,C,A qualifies and A,B,A does not;
                // a placeholder name never matches a first row with no Id.
                if (c == cornerRows.Count - 1 && cornerRows.Count > 3 && station == cornerRows[0].Record.Id &&
                    coordinate.Record.X is not null && coordinate.Record.Y is not null &&
                    coordinate.Record.X == cornerRows[0].Record.X && coordinate.Record.Y == cornerRows[0].Record.Y)
                {
                    // A closing repeat describes the perimeter, not another
                    // boundary point; keep it as an annotation.
                    items.Add(new ImportItem(ImportItemKind.Annotation, "CLOSURE",
                        $"Closing repeat {station}", raw, coordinate.Confidence,
                        coordinate.Source, coordinate.Record.RawLine));
                    messages.Add("The last row repeats the first station exactly and is shown as the closing repeat, not a second point.");
                    continue;
                }

                // Read corners start unverified and unticked, so Accept leaves them out until the
                // reviewer ticks them.
                items.Add(new ImportItem(
                    ImportItemKind.Point, station, $"Corner {station}", raw,
                    coordinate.Confidence, coordinate.Source, coordinate.Record.RawLine)
                {
                    Elevation = coordinate.Record.Z,
                    Verified = false,
                    Accept = false,
                });
                if (coordinate.Record.Message.Length > 0)
                {
                    // Per-row reader notes are prefixed with the station so they can be matched to
                    // their item.
                    messages.Add($"{station}: {coordinate.Record.Message}");
                }
            }
        }
        else if (interpretation.Legs.Count > 0)
        {
            // A narrated boundary: the first complete coordinate is the start of the traverse.
            var start = interpretation.Coordinates.FirstOrDefault(c => c.Record.X is not null && c.Record.Y is not null);
            // The start is the first row with both ordinates, callouts included. Without one, an
            // empty start item with zero confidence and User source is still added, giving the
            // user a row to type the start into.
            var startItem = start is null
                ? new ImportItem(ImportItemKind.Start, "START", "Start (E,N)", string.Empty, 0.0,
                    ValueSource.User, "No starting coordinate was read from the plan.")
                : new ImportItem(ImportItemKind.Start, "START", "Start (E,N)",
                    string.Create(CultureInfo.InvariantCulture, $"{start.Record.X:R},{start.Record.Y:R}"),
                    start.Confidence, start.Source, start.Record.RawLine);
            items.Add(startItem);

            foreach (var leg in interpretation.Legs)
            {
                // Each leg is stored as its display text and is parsed again by TraverseRebuilder,
                // so that text must be readable by PlanInterpreter.TryParseLeg. Station names
                // travel on the item and override whatever the parsed text yields.
                items.Add(new ImportItem(
                    ImportItemKind.Annotation, "LEG", "Bearing and distance",
                    LegText(leg), leg.Confidence, leg.Source, leg.Evidence)
                {
                    FromStation = leg.FromStation,
                    ToStation = leg.ToStation,
                });
            }

            // The legs go in as review items, so this first rebuild follows the same path as a
            // later rebuild after edits.
            var traverse = TraverseRebuilder.Rebuild(items, area, ParcelReconstructor.ClosingToleranceShare);
            // Rebuild can return no parcel; any derived corners are appended after the start and
            // leg items.
            parcel = traverse.Parcel;
            items.AddRange(traverse.Corners);
            messages.AddRange(traverse.Messages);
        }
        else
        {
            // Vector PDFs get advice about their linework; every other source kind is treated as a
            // picture to trace.
            messages.Add(page.Kind == ImportSourceKind.VectorPdf
                ? "No corner coordinates (or a start point with bearings and distances) could be read, so no parcel was built. The plan's linework can be used once you calibrate it against known coordinates."
                : "No corner coordinates could be read from the picture. Calibrate it against known coordinates and trace the parcel on it.");
        }

        // Callouts are listed in all three branches. Here a row with no Id is excluded, unlike the
        // corner filters above, which treat it as a corner.
        foreach (var callout in interpretation.Coordinates
            .Where(c => c.Record.Id?.StartsWith("CALLOUT", StringComparison.Ordinal) ?? false))
        {
            items.Add(new ImportItem(ImportItemKind.Annotation, callout.Record.Id!, "Coordinate callout",
                string.Create(CultureInfo.InvariantCulture, $"{callout.Record.X:R},{callout.Record.Y:R}"),
                callout.Confidence, callout.Source, callout.Record.RawLine));
        }

        // ---- Background picture ----------------------------------------------
        if (page.Image is not null)
        {
            // The picture is offered as a review item with fixed full confidence; its evidence is
            // the page's first note, or empty when there is none.
            items.Add(new ImportItem(
                ImportItemKind.ReferenceImage, "IMAGE", "Picture of the plan (reference only: not editable geometry, and not stored in the project)",
                "reference image", 1.0, ValueSource.PdfText,
                page.Notes.Count > 0 ? page.Notes[0] : string.Empty));
        }

        return new PlanImportReview(analysis, interpretation, parcel, items, messages);
    }

    /// <summary>
    /// The visible line of a leg: the reading as stated; otherwise the evidence
    /// when it parses as a leg; otherwise the bearing and distance formatted.
    /// </summary>
    public static string LegText(BearingDistance leg) =>
        leg.Reading ?? (PlanInterpreter.TryParseLeg(leg.Evidence, out _)
            ? leg.Evidence
            : string.Create(CultureInfo.InvariantCulture,
                $"{BearingFormatter.ToDms(leg.Bearing, 6, CultureInfo.InvariantCulture)} {leg.DistanceMetres:R} m"));

    /// <summary>What survives review: the accepted values and placeable points.</summary>
    public AcceptedImport Accept()
    {
        var values = new Dictionary<string, string>();
        // A field survives only if it is ticked, not awaiting verification, free of problems and
        // non-blank; when two fields share a key, the later one wins.
        foreach (var item in Items.Where(i => i.Kind == ImportItemKind.Field && i.Accept && !i.NeedsVerification && i.Problem.Length == 0 && !string.IsNullOrWhiteSpace(i.Value)))
        {
            values[item.Key] = item.Value.Trim();
        }

        var points = new List<SurveyPoint>();
        foreach (var item in Items.Where(i => i.Kind == ImportItemKind.Point && i.Accept && !i.NeedsVerification && i.Problem.Length == 0))
        {
            // Point values that do not parse are dropped without a message; the elevation comes
            // from the item, not from the text.
            if (PlotSession.TryParsePoint(item.Value, out var coordinate))
            {
                points.Add(new SurveyPoint(item.Key, new Coordinate(coordinate.Easting, coordinate.Northing, item.Elevation)));
            }
        }

        // Every ticked annotation becomes a note, whether leg, closing repeat or callout, without
        // the verification or problem checks applied to fields and points.
        var notes = Items
            .Where(i => i.Kind == ImportItemKind.Annotation && i.Accept)
            .Select(i => $"{i.Label}: {i.Value}")
            .ToArray();

        // The image is looked up again with the same most-text ordering Build used, so it comes
        // from the interpreted page.
        var image = Items.Any(i => i.Kind == ImportItemKind.ReferenceImage && i.Accept)
            ? Analysis.Pages.OrderByDescending(p => p.Texts.Count).FirstOrDefault()?.Image
            : null;

        // Closure figures are only reported for corners rebuilt from legs.
        var derived = Items.Any(i => i.Kind == ImportItemKind.Point && i.Derived);

        // Closure figures are passed only when some point item, ticked or not, is Derived; the
        // last argument is always null.
        return new AcceptedImport(
            values,
            points,
            notes,
            image,
            Messages,
            derived ? Parcel?.ClosingErrorMetres : null,
            derived ? Parcel?.Closes : null,
            null);
    }
}
