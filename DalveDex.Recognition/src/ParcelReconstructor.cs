using System.Globalization;
using System.Text.RegularExpressions;
using DalveDex.Data.Import;
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Recognition;

/// <summary>
/// Turns a plan's own figures into a parcel, and keeps the plan's arithmetic on
/// the user's side: a stated area is compared against the computed one rather than
/// accepted, and a traverse that does not close is reported with the share it
/// fails by, so one misread bearing is found rather than silently absorbed.
/// Pure computation over readings the user can check.
/// </summary>
public static class ParcelReconstructor
{
    /// <summary>A traverse over this share of its own perimeter short of closing is reported as not closing.</summary>
    public const double ClosingToleranceShare = 0.001;

    /// <summary>A stated area under this share from the computed one is read as agreement; over it is reported.</summary>
    public const double AreaToleranceShare = 0.01;

    /// <summary>
    /// Reconstructs from coordinates read on the plan, in the order they were listed.
    /// The plan's own closing corner (a repeat of the first) is recognised and not
    /// doubled, and the enclosed area is reported against the stated one when there is one.
    /// </summary>
    public static ReconstructedParcel FromCoordinates(
        IReadOnlyList<RecognisedCoordinate> coordinates,
        double? statedAreaSquareMetres)
    {
        ArgumentNullException.ThrowIfNull(coordinates);

        // Only readings with both X and Y that were not flagged for review become corners; a
        // flagged line is left out even when its numbers parsed.
        var pairs = coordinates
            .Where(c => c.Record.X is not null && c.Record.Y is not null
                        && c.Record.Status != TextRecordStatus.NeedsReview)
            .ToList();

        // The plan lists the closing corner again at the end; that is the parcel's
        // own closure, not a separate corner to join into a second boundary.
        if (pairs.Count >= 2 && pairs[0].Record.X == pairs[^1].Record.X
                             && pairs[0].Record.Y == pairs[^1].Record.Y)
        {
            // Only an exact repeat of the first corner is dropped; a near repeat stays and becomes
            // an extra corner beside the first.
            pairs.RemoveAt(pairs.Count - 1);
        }

        // Fewer than three corners enclose nothing, so null is returned even though the method is
        // typed non-nullable.
        if (pairs.Count < 3)
        {
            return null;
        }

        var corners = new List<SurveyPoint>();
        for (var i = 0; i < pairs.Count; i++)
        {
            var id = pairs[i].Record.Id;
            // A missing or empty id falls back to its position in the kept list, so the third kept
            // reading becomes "P3" whatever its place on the plan.
            var name = id is not null && id.Length > 0
                ? id
                : "P" + (i + 1).ToString(CultureInfo.InvariantCulture);
            corners.Add(new SurveyPoint(name,
                new Coordinate(pairs[i].Record.X!.Value, pairs[i].Record.Y!.Value,
                    pairs[i].Record.Z)));
        }

        var notes = new List<string>();
        var computed = new SurveyBoundary(corners).Area.SquareMetres;
        CompareArea(computed, statedAreaSquareMetres, notes);
        // The weakest reading sets the confidence for the whole parcel.
        var confidence = pairs.Min(c => c.Confidence);
        // Any single OCR reading marks the whole parcel as OCR, the less trusted source.
        var source = pairs.Any(c => c.Source == ValueSource.Ocr) ? ValueSource.Ocr : ValueSource.PdfText;

        if (source == ValueSource.Ocr)
        {
            notes.Add("The coordinates were read by OCR from a picture: check every digit against the plan before relying on them.");
        }

        // This checks the full input, not the kept pairs, so it reports exactly the readings the
        // filter dropped for review.
        if (coordinates.Any(c => c.Record.Status == TextRecordStatus.NeedsReview))
        {
            notes.Add("Some lines with numbers could not be read confidently as coordinates and were left out.");
        }

        return new ReconstructedParcel(corners, "Corner coordinates listed on the plan",
            source, confidence, notes, ClosingErrorMetres: null, AreaSquareMetres: computed);
    }

    /// <summary>
    /// Builds the parcel from a start point, bearings and distances, reported for
    /// what it enclosed and for how far its last leg fell from the true start.
    /// </summary>
    public static ReconstructedParcel FromTraverse(
        Coordinate start,
        IReadOnlyList<BearingDistance> legs,
        double? statedAreaSquareMetres,
        double closingToleranceShare = ClosingToleranceShare)
    {
        ArgumentNullException.ThrowIfNull(legs);

        // A single leg cannot enclose an area, so at least two are needed; two legs still give
        // only three points and no area once closed.
        if (legs.Count < 2)
        {
            return null;
        }

        // Points are numbered from P1 at the start, so leg i ends at station P(i+2).
        var points = new List<SurveyPoint> { new("P1", start) };
        var at = start;
        for (var i = 0; i < legs.Count; i++)
        {
            at = PlotSession.Advance(at, legs[i].DistanceMetres, legs[i].Bearing);
            points.Add(new SurveyPoint("P" + (i + 2).ToString(CultureInfo.InvariantCulture), at));
        }

        var perimeter = legs.Sum(l => l.DistanceMetres);
        var closingError = Math.Sqrt(
            Math.Pow(at.Easting - start.Easting, 2) + Math.Pow(at.Northing - start.Northing, 2));
        var notes = new List<string>();
        // The allowance is the perimeter share plus a fixed 0.01 m taken from AreaToleranceShare;
        // for a 500 m perimeter that is 0.5 + 0.01 = 0.51 m.
        var closed = closingError <= perimeter * closingToleranceShare + AreaToleranceShare;

        if (closed)
        {
            // The last leg returns to the start; the closing corner is the start
            // itself, and naming it from the last station keeps one of them.
            points.RemoveAt(points.Count - 1);
            for (var i = 0; i < points.Count; i++)
            {
                // After the repeat is removed, point i is where leg i begins, so the first keeps
                // leg 0's from-station and the rest take the previous leg's to-station.
                var name = i == 0 ? legs[0].FromStation : legs[i - 1].ToStation;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    points[i] = new(name, points[i].Position);
                }
            }
        }
        else
        {
            // The share is misclosure over perimeter; 0.8 m on a 400 m traverse reads as 0.20%.
            notes.Add("The legs do not close: the last point is " +
                      closingError.ToString("F3", CultureInfo.InvariantCulture) + " m from the start (" +
                      (closingError / perimeter * 100.0).ToString("F2", CultureInfo.InvariantCulture) +
                      "% of the perimeter). A bearing or distance may have been misread; check each against the plan.");
        }

        // An open two-leg traverse leaves two points after closing, so the area is zero and the
        // area comparison is skipped.
        var computed = points.Count >= 3
            ? new SurveyBoundary(points).Area.SquareMetres
            : 0;
        CompareArea(computed, statedAreaSquareMetres, notes);

        var confidence = legs.Min(l => l.Confidence);
        if (legs.Any(l => l.Source == ValueSource.Ocr))
        {
            notes.Add("The bearings and distances were read by OCR from a picture: check every one against the plan.");
        }

        return new ReconstructedParcel(points, "Computed from the start point, bearings and distances on the plan",
            ValueSource.Computed, confidence, notes,
            ClosingErrorMetres: closingError, AreaSquareMetres: computed, Closes: closed);
    }

    /// <summary>
    /// Reads an area statement such as "12,340 sq m", "1.234 ha" or "4,500 m²" into
    /// square metres. Returns null when there is no number.
    /// </summary>
    public static double? ParseArea(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The first number in the text is taken, and any letters, dots, spaces or "²" after it are
        // read as the unit.
        var match = Regex.Match(text, @"(?<n>[\d,]*\.?\d+)\s*(?<u>[A-Za-z²\.\s]*)");
        if (!match.Success || !double.TryParse(match.Groups["n"].Value.Replace(",", string.Empty, StringComparison.Ordinal),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            return null;
        }

        var unit = match.Groups["u"].Value.ToLowerInvariant();
        // Only a unit starting with "ha" or "hect" is converted, by 10,000 m² per hectare; every
        // other unit, or none, is taken as square metres already.
        return unit.StartsWith("ha", StringComparison.Ordinal) || unit.StartsWith("hect", StringComparison.Ordinal) ? number * 10000.0 : number;
    }

    private static void CompareArea(double computed, double? stated, List<string> messages)
    {
        // Comparison needs a positive stated and a positive computed area; otherwise nothing is
        // reported. The difference is taken as a share of the stated area, so 1,010 against 1,000
        // is exactly 1% and not reported.
        if (stated is > 0 and var statedArea && computed > 0
            && Math.Abs(computed - statedArea) / statedArea > AreaToleranceShare)
        {
            messages.Add("The plan states an area of " + statedArea.ToString("N3", CultureInfo.InvariantCulture) +
                         " sq m but its own figures enclose " + computed.ToString("N3", CultureInfo.InvariantCulture) +
                         " sq m (" + ((computed - statedArea) / statedArea * 100.0).ToString("+0.0;-0.0", CultureInfo.InvariantCulture) +
                         "%). One of them is wrong or misread.");
        }
    }
}
