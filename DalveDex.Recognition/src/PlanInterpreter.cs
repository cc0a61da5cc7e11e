/*
 * Turns positioned recognised words into text lines, then reads labelled fields, coordinate
 * records and bearing-distance legs from those lines. BuildLines groups words by vertical centre
 * and keeps wide horizontal gaps as column breaks. Interpret cleans OCR lines, scans every line
 * with label patterns, and keeps only the first value found for each field key. Coordinates come
 * from three sources: the shared text parser, unparsed rows under a table header, and
 * northing/easting callouts. Legs come from FindLegs, which TryParseLeg also uses for a single
 * string, and OCR-sourced confidences are capped at OcrConfidence throughout.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DalveDex.Data.Import;
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Recognition;

/// <summary>
/// Turns readable words into survey information. The only rule is
/// <c>REQUIREMENTS-REALITY.md</c> section 2.2: field values carry a label
/// beside them, coordinates are distinguishable from other numbers on their own,
/// and everything else is not returned. Unreadable is left blank — never guessed.
/// </summary>
public static partial class PlanInterpreter
{
    /// <summary>Confidence ceiling for a value recognised by OCR.</summary>
    public const double OcrConfidence = 0.6;

    /// <summary>A coordinate's magnitude below this is not a UTM figure.</summary>
    public const double PlausibleMinimum = 1000;

    /// <summary>
    /// Words that share a baseline become one line. Words far apart on a line —
    /// a table's columns — are joined with a wider gap so they stay columns.
    /// </summary>
    public static IReadOnlyList<TextLine> BuildLines(IEnumerable<RecognisedText> words)
    {
        ArgumentNullException.ThrowIfNull(words);

        // Blank words are dropped and the rest are sorted top to bottom, then left to right, so
        // the grouping loop sees each line's words next to each other.
        var ordered = words
            .Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .OrderBy(w => w.CentreY)
            .ThenBy(w => w.X)
            .ToList();

        var lines = new List<TextLine>();
        var current = new List<RecognisedText>();

        // The tolerance is measured from the first word of the line being built, not from a
        // running average, so each word is compared with that one anchor.
        var firstWordCentreY = 0.0;
        var firstWordHeight = 0.0;

        // Flush turns the collected words into a TextLine and starts a new group; it runs whenever
        // a word falls outside the tolerance and once after the loop. With no input words it adds
        // nothing and the result is empty.
        void Flush()
        {
            if (current.Count == 0)
            {
                return;
            }

            // The group arrived in Y-then-X order, so it is sorted by X again: a word at X 200
            // with centre 100 would otherwise come before a word at X 10 with centre 101.
            var left = current.OrderBy(w => w.X).ToList();
            var text = new System.Text.StringBuilder();
            for (var i = 0; i < left.Count; i++)
            {
                if (i > 0)
                {
                    // Gap is the distance from the previous word's right edge to this word's left
                    // edge.
                    var gap = left[i].X - (left[i - 1].X + left[i - 1].Width);
                    // A header's columns are far apart; its words are not.
                    var charWidth = left[i - 1].Width / Math.Max(1, left[i - 1].Text.Length);
                    text.Append(gap > charWidth * 2.5 ? "   " : " ");
                }
                text.Append(left[i].Text);
            }

            // The line starts at its leftmost word, its Y is the mean centre, and its confidence
            // is that of its weakest word.
            lines.Add(new TextLine(
                text.ToString(),
                left[0].X,
                current.Average(w => w.CentreY),
                current.Min(w => w.Confidence),
                // A line is OCR's if any of its words is: it is OCR's source.
                current.Any(w => w.Source == ValueSource.Ocr) ? ValueSource.Ocr : current[0].Source));
            current = [];
        }

        foreach (var w in ordered)
        {
            // Tolerance is the larger of 2 and 0.6 of the first word's height. A first word 20
            // high gives 12, so a word whose centre is 13 away starts a new line; a word 3 high
            // gives the floor of 2.
            if (current.Count > 0 && Math.Abs(w.CentreY - firstWordCentreY) > Math.Max(2, firstWordHeight * OcrConfidence))
            {
                Flush();
            }
            if (current.Count == 0)
            {
                // The first word of each new line becomes the anchor for the ones that follow.
                firstWordCentreY = w.CentreY;
                firstWordHeight = w.Height;
            }
            current.Add(w);
        }
        // Emits the last line, which no later word triggered.
        Flush();
        return lines;
    }

    /// <summary>Read labelled facts and coordinates from a survey plan's words.</summary>
    public static PlanInterpretation Interpret(IEnumerable<RecognisedText> words)
    {
        // Only OCR lines are cleaned, and their uncleaned text is kept in Raw; every later pattern
        // sees the cleaned text.
        IReadOnlyList<TextLine> lines = [.. BuildLines(words).Select(l => l.Source != ValueSource.Ocr ? l : l with { Text = OcrSurveyText.Clean(l.Text), Raw = l.Text })];

        var fields = new List<ExtractedField>();
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            // Squash collapses every whitespace run, including the three-space column gaps, so the
            // label patterns only ever see single spaces.
            var s = Squash(line.Text);
            var confidence = Confidence(line);

            Add(fields, "PlanNumber", "Survey plan number", PlanNumberRx(), s, line, confidence);
            // The mapper prefixes "1:" and strips commas, so "Scale 1:2,500" yields "1:2500".
            Add(fields, "Scale", "Scale", ScaleRx(), s, line, confidence, v => "1:" + v.Replace(",", string.Empty, StringComparison.Ordinal));
            Add(fields, "Area", "Area", AreaRx(), s, line, confidence);

            if (OwnerRx().Match(s) is { Success: true } owner)
            {
                // The owner is often on the next line when a label ends this one.
                var value = owner.Groups["v"].Value.Trim(' ', ':', '-');
                // When the label leaves fewer than 3 characters, as with a line ending in
                // "Owner:", the whole next line becomes the value. On the last line the value
                // stays short, and an empty value is dropped by AddIfNew.
                if (value.Length < 3 && index + 1 < lines.Count)
                {
                    value = Squash(lines[index + 1].Text);
                }
                AddIfNew(fields, new ExtractedField("Owner", "Owner / client", value, confidence, line.Source, line.Original));
            }
            else if (BelongRx().IsMatch(s))
            {
                // "...said to belong to" or "property" ends the line:
                // the name is the next line that is not such a label.
                var i = index + 1;
                // Consecutive label-only lines are skipped so that the name is taken from the
                // first line after them.
                while (i < lines.Count && BelongRx().IsMatch(Squash(lines[i].Text)))
                {
                    i++;
                }
                // Confidence is the lower of the two lines' values, and the source is the name
                // line's.
                if (i < lines.Count && fields.All(f => f.Key != "Owner"))
                {
                    AddIfNew(fields, new ExtractedField("Owner", "Owner / client", Squash(lines[i].Text), Math.Min(confidence, Confidence(lines[i])), lines[i].Source, line.Original + " / " + lines[i].Original));
                }
            }

            // Only lines that begin with "at" followed by a digit, or by a letter and at least
            // five more characters, match here, and only while no Location exists. For example,
            // "at 12 Market Road, Ikeja" yields Location "12 Market Road, Ikeja" and Street "12
            // Market Road".
            if (AtRx().Match(s) is { Success: true } at && fields.All(f => f.Key != "Location"))
            {
                var value = at.Groups["v"].Value.Trim(' ', ',', '.');
                AddIfNew(fields, new ExtractedField("Location", "Location", value, confidence, line.Source, line.Original));
                var first = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (first.Length > 0 && StreetRx().IsMatch(first[0]))
                {
                    AddIfNew(fields, new ExtractedField("Street", "Street / road", first[0], confidence, line.Source, line.Original));
                }
            }
            // This runs even when the "at" form matched, but AddIfNew keeps whichever Location
            // came first.
            if (LocationRx().Match(s) is { Success: true } location)
            {
                AddIfNew(fields, new ExtractedField("Location", "Location", location.Groups["v"].Value.Trim(' ', ':', '-', '.'), confidence, line.Source, line.Original));
            }
            // On "at" lines the street has already come from the first comma segment, so the
            // broader street pattern is not applied there.
            if (StreetRx().Match(s) is { Success: true } street && !AtRx().IsMatch(s))
            {
                AddIfNew(fields, new ExtractedField("Street", "Street / road", street.Groups["v"].Value.Trim(' ', ':', '-', '.'), confidence, line.Source, line.Original));
            }

            // The capture may include leading words that belong to no area name; these are trimmed
            // by suffix resolution after every line has been read.
            if (LgaRx().Match(s) is { Success: true } lga)
            {
                var value = lga.Groups["v"].Value.Trim();
                AddIfNew(fields, new ExtractedField("LocalGovernment", "Local government area", value, confidence, line.Source, line.Original));
            }
            // A State is recorded only if it resolves, and the resolved name is stored rather than
            // the raw text.
            if (StateRx().Match(s) is { Success: true } state && NigerianAdministrativeAreas.TryResolveState(state.Groups["v"].Value, out var stateValue))
            {
                AddIfNew(fields, new ExtractedField("State", "State", stateValue, confidence, line.Source, line.Original));
            }
        }

        // This runs after the whole scan because the local government can appear on a line above
        // the State. When no suffix resolves, the raw capture stays.
        var firstState = fields.FirstOrDefault(f => f.Key == "State")?.Value;
        for (var i = 0; i < fields.Count; i++)
        {
            if (fields[i].Key == "LocalGovernment" && firstState is not null && TryResolveLgaSuffix(firstState, fields[i].Value, out var canonical))
            {
                fields[i] = fields[i] with { Value = canonical };
            }
        }

        var records = new List<RecognisedCoordinate>();
        // Finding a header anywhere turns off the plausibility filter below for every parsed
        // record.
        var hadCoordinateHeaders = lines.Any(l => CoordinateTables.IsHeader(l.Text));
        // Lines are joined one per row, so each record's LineNumber is a 1-based index into lines.
        var parsed = CoordinateTextParser.Parse(string.Join("\n", lines.Select(l => CoordinateTables.ParserText(l.Text))));
        foreach (var parsedRecord in parsed.Records)
        {
            var sourceLine = lines[parsedRecord.LineNumber - 1];
            // Without a header, a record needs both X and Y with a magnitude of at least 1000; a
            // record with X 30 is dropped.
            if (!hadCoordinateHeaders && (parsedRecord.X is not { } px || parsedRecord.Y is not { } py || Math.Abs(px) < PlausibleMinimum || Math.Abs(py) < PlausibleMinimum))
            {
                // Prose near a coordinate is not a coordinate.
                continue;
            }
            var record = parsedRecord with { RawLine = sourceLine.Original };
            var cells = sourceLine.Text.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // When the parser gave no Id and the row has more than two cells, a first cell that
            // starts with a letter becomes the Id, so "PB12 543210.5 712345.8" gets Id "PB12".
            if (record.Id is null && cells.Length > 2 && Regex.IsMatch(cells[0], "^[A-Za-z][A-Za-z0-9/_-]*$"))
            {
                record = record with { Id = cells[0] };
            }
            // Any token still shaped digits, comma, digits after NormalizeThousands makes the row
            // ambiguous, so both coordinates are cleared and the row is marked Invalid.
            if (CoordinateTables.NormalizeThousands(sourceLine.Text).Split([' ', '\t', '|'], StringSplitOptions.RemoveEmptyEntries).Any(token => Regex.IsMatch(token, "^[-+]?\\d+,\\d+$")))
            {
                record = record with { X = null, Y = null, Status = TextRecordStatus.Invalid, Message = "Ambiguous decimal comma. Verify and type the coordinates using decimal points." };
            }
            records.Add(new RecognisedCoordinate(record, Confidence(sourceLine), sourceLine.Source));
        }

        if (hadCoordinateHeaders)
        {
            // Only rows after the first header line are checked.
            var headerIndex = lines.ToList().FindIndex(l => CoordinateTables.IsHeader(l.Text));
            for (var i = headerIndex + 1; i < lines.Count; i++)
            {
                var tokens = lines[i].Text.Split([' ', '\t', '|'], StringSplitOptions.RemoveEmptyEntries);
                // A row qualifies if it has 2 to 5 tokens, a first token containing a letter or
                // digit, and other tokens made only of digits and the listed look-alike or
                // separator characters. It must also not be a heading and have no parsed record,
                // which is why i + 1 is compared as the 1-based line number. Such a row becomes an
                // Invalid placeholder with null coordinates.
                if (tokens.Length is >= 2 and <= 5
                    && tokens[0].Any(char.IsLetterOrDigit) && tokens.Skip(1).All(t => t.All(c => char.IsDigit(c) || "OIl.,+-—".Contains(c)))
                    && !IsSurveyHeading(lines[i].Text)
                    && parsed.Records.All(r => r.LineNumber != i + 1))
                {
                    records.Add(new RecognisedCoordinate(new TextCoordinateRecord(
                        i + 1, lines[i].Original, tokens[0], null, null, null, TextRecordStatus.Invalid,
                        "Missing or unreadable coordinates. Check the source row."), Confidence(lines[i]), lines[i].Source));
                }
            }

            // Placeholders are sorted in among the parsed rows in page order; without a header the
            // parser's order is kept.
            records = [.. records.OrderBy(c => c.Record.LineNumber)];
        }

        // Callouts are appended after any sorting, so they always follow the table records.
        records.AddRange(PairCallouts(lines));

        // Legs.
        var legs = new List<BearingDistance>();
        // Legs are found one line at a time, so a leg split across two lines is not read.
        foreach (var line in lines)
        {
            var s = Squash(line.Text);
            foreach (var leg in FindLegs(s, line))
            {
                legs.Add(leg);
            }
        }

        return new PlanInterpretation(lines, fields, records, legs);
    }

    private static bool TryResolveLgaSuffix(string state, string value, out string canonical)
    {
        // The longest trailing run of words that resolves wins.
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Starting at k = 0 tries the longest suffix first. For example, "Road Ikeja" is tried
        // whole, then "Ikeja".
        for (var k = 0; k < words.Length; k++)
        {
            if (NigerianAdministrativeAreas.TryResolveLocalGovernmentArea(state, string.Join(" ", words[k..]), out var resolved))
            {
                canonical = resolved;
                return true;
            }
        }
        // With no resolving suffix the caller keeps the original value.
        canonical = string.Empty;
        return false;
    }

    /// <summary>
    /// Lines that mention a projection, UTM or scale are kept out of the placeholder rows.
    /// </summary>
    private static bool IsSurveyHeading(string text)
        => CoordinateTables.IsHeader(text) || text.Contains("EPSG", StringComparison.OrdinalIgnoreCase) || text.Contains("UTM", StringComparison.OrdinalIgnoreCase) || text.Contains("SCALE", StringComparison.OrdinalIgnoreCase);

    /// <summary>Pairs a northing callout with an easting on the same line or on a line close by.</summary>
    internal static IEnumerable<RecognisedCoordinate> PairCallouts(IReadOnlyList<TextLine> lines)
    {
        // This counter numbers the emitted callouts CALLOUT1, CALLOUT2 and so on, in line order,
        // across both pairing forms.
        var unlabelled = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var text = Squash(lines[i].Text);
            var north = CalloutNorthRx().Match(text);
            if (!north.Success)
            {
                continue;
            }
            var inline = CalloutEastRx().Match(text);
            // If both callouts are on the line and both parse, the pair is emitted from that line
            // alone. If either number fails to parse, the nearby search below still runs.
            if (inline.Success && TryNumber(north.Groups["v"].Value, out var inlineNorthing) && TryNumber(inline.Groups["v"].Value, out var inlineEasting))
            {
                unlabelled++;
                var confidence = Confidence(lines[i]);
                // A station name at the start of the line is added only to the message; the
                // record's Id stays CALLOUTn.
                var station = StationNameRx().Match(text);
                var id = station.Success ? station.Groups["id"].Value : "CALLOUT" + unlabelled.ToString(CultureInfo.InvariantCulture);
                // Easting becomes X and northing Y. A confidence of 0.8 or more is Ready; OCR
                // lines, capped at 0.6, always need review.
                var calloutRecord = new TextCoordinateRecord(i + 1, lines[i].Original, "CALLOUT" + unlabelled.ToString(CultureInfo.InvariantCulture), inlineEasting, inlineNorthing, null, confidence >= 0.8 ? TextRecordStatus.Ready : TextRecordStatus.NeedsReview,
                    "Northing and easting written on one line" + (id.StartsWith("CALLOUT", StringComparison.Ordinal) ? string.Empty : $" ({id})") + ".");
                yield return new RecognisedCoordinate(calloutRecord, confidence, lines[i].Source);
                continue;
            }
            // The search runs from three lines above to three below, clamped to the page, and the
            // first easting found wins, so a line above beats one below.
            for (var j = Math.Max(0, i - 3); j <= Math.Min(lines.Count - 1, i + 3); j++)
            {
                var other = CalloutEastRx().Match(Squash(lines[j].Text));
                if (j != i && other.Success && TryNumber(north.Groups["v"].Value, out var nearbyNorthing) && TryNumber(other.Groups["v"].Value, out var nearbyEasting))
                {
                    var confidence = Math.Min(Confidence(lines[i]), Confidence(lines[j]));
                    // Here the raw line joins both lines' cleaned Text rather than Original.
                    var calloutRecord = new TextCoordinateRecord(i + 1, lines[i].Text + " / " + lines[j].Text, "CALLOUT" + (++unlabelled).ToString(CultureInfo.InvariantCulture), nearbyEasting, nearbyNorthing, null, confidence >= 0.8 ? TextRecordStatus.Ready : TextRecordStatus.NeedsReview,
                        "Paired from a northing and an easting written near each other.");
                    yield return new RecognisedCoordinate(calloutRecord, confidence, lines[i].Source);
                    break;
                }
            }
        }
    }

    /// <summary>Read one bearing-and-distance leg, if the text is one.</summary>
    public static bool TryParseLeg(string text, out BearingDistance leg)
    {
        // The string is wrapped in a TextLine with confidence 1 and a Computed source, so the
        // result is not capped.
        ArgumentNullException.ThrowIfNull(text);
        var matches = FindLegs(Squash(text), new TextLine(text, 0, 0, 1, ValueSource.Computed)).ToList();
        // True only when exactly one leg is found; zero or several give false with a North bearing
        // and a placeholder distance of 0.
        leg = matches.Count == 1 ? matches[0] : new BearingDistance(Bearing.North, 0, text, 0, ValueSource.Computed);
        return matches.Count == 1;
    }

    internal static IEnumerable<BearingDistance> FindLegs(string text, TextLine line)
    {
        // Quadrant bearings first, then whole-circle ones: "N 45 d 30' E, 12.3 m".
        var confidence = Confidence(line);
        // Both patterns run over the whole text; a whole-circle match that overlaps a quadrant
        // match is skipped.
        var quadrantMatches = QuadrantLegRx().Matches(text);
        // Matches whose angle fails TryQuadrant, or whose distance does not parse, are skipped;
        // zero distances are never yielded.
        foreach (Match m in quadrantMatches)
        {
            if (!TryQuadrant(m, out var bearing) || !TryNumber(m.Groups["dist"].Value, out var dist))
            {
                continue;
            }
            if (dist > 0)
            {
                // All text before the match is passed on so that station names in front of the leg
                // can be read.
                yield return WithStations(new BearingDistance(bearing, dist, line.Original, confidence, line.Source) { Reading = m.Value.Trim() }, text[..m.Index]);
            }
        }
        foreach (Match m in WholeCircleLegRx().Matches(text))
        {
            // Two half-open spans overlap when each one starts before the other ends.
            if (quadrantMatches.Any(q => m.Index < q.Index + q.Length && q.Index < m.Index + m.Length))
            {
                continue;
            }
            // The captured parts are rebuilt as, for example, 45d30'15" for BearingParser; minutes
            // and seconds are added only when present.
            if (!BearingParser.TryParse(m.Groups["deg"].Value + "d" + (m.Groups["min"].Success ? m.Groups["min"].Value + "'" : string.Empty) + (m.Groups["sec"].Success ? m.Groups["sec"].Value + "\"" : string.Empty), out var bearing)
                || !TryNumber(m.Groups["dist"].Value, out var dist))
            {
                continue;
            }
            if (dist > 0)
            {
                yield return WithStations(new BearingDistance(bearing, dist, line.Original, confidence, line.Source) { Reading = m.Value.Trim() }, text[..m.Index]);
            }
        }
    }

    private static BearingDistance WithStations(BearingDistance leg, string prefix)
    {
        // Station names are short tokens at the start of a leg's text.
        var parts = prefix.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only a prefix of one or two short tokens counts: two give From and To stations, one
        // gives only To. A second leg on the same line has the first leg's text in its prefix, so
        // it usually keeps no stations.
        if (parts.Length is 1 or 2 && parts.All(n => n.All(c => char.IsLetterOrDigit(c) || "-_/".Contains(c))))
        {
            return leg with { FromStation = parts.Length == 2 ? parts[0] : null, ToStation = parts[^1] };
        }
        return leg;
    }

    private static bool TryQuadrant(Match m, out Bearing bearing)
    {
        bearing = Bearing.North;
        // Degrees may have no sign and must be at most 90.
        if (!int.TryParse(m.Groups["deg"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var degree) || degree > 90)
        {
            return false;
        }
        // Parsing cannot fail here because the pattern only captures digits and a dot.
        var minute = m.Groups["min"].Success ? double.Parse(m.Groups["min"].Value, CultureInfo.InvariantCulture) : 0;
        var second = m.Groups["sec"].Success ? double.Parse(m.Groups["sec"].Value, CultureInfo.InvariantCulture) : 0;
        if (minute >= 60 || second >= 60)
        {
            return false;
        }
        var angle = degree + (minute / 60) + (second / 3600);
        // The combined angle is checked too: 90°0'30" gives about 90.008 and is rejected.
        if (angle > 90)
        {
            return false;
        }
        var ns = char.ToUpperInvariant(m.Groups["ns"].Value[0]);
        var ew = char.ToUpperInvariant(m.Groups["ew"].Value[0]);
        // The quadrant angle is converted to a whole-circle bearing. S 30 E gives 150, S 30 W
        // gives 210, and N 30 W, like any other N-W case, gives 330.
        double degrees = ns switch
        {
            'N' when ew == 'E' => angle,
            'S' when ew == 'E' => 180 - angle,
            'S' when ew == 'W' => 180 + angle,
            _ => 360 - angle
        };
        bearing = Bearing.FromDegrees(degrees);
        return true;
    }

    private static void Add(List<ExtractedField> fields, string key, string label, Regex rx, string text, TextLine line, double conf, Func<string, string>? map = null)
    {
        if (rx.Match(text) is { Success: true } m)
        {
            // The mapper sees the trimmed capture.
            var v = m.Groups["v"].Value.Trim();
            AddIfNew(fields, new ExtractedField(key, label, map?.Invoke(v) ?? v, conf, line.Source, line.Original));
        }
    }

    private static void AddIfNew(List<ExtractedField> fields, ExtractedField field)
    {
        // Keep the first; a certificate repeats itself in places.
        if (!string.IsNullOrWhiteSpace(field.Value) && fields.All(f => f.Key != field.Key))
        {
            fields.Add(field);
        }
    }

    /// <summary>
    /// OCR values are capped at OcrConfidence; other sources keep their own confidence.
    /// </summary>
    private static double Confidence(TextLine line)
        => line.Source == ValueSource.Ocr ? Math.Min(line.Confidence, OcrConfidence) : line.Confidence;

    private static string Squash(string s) => Whitespace().Replace(s, " ").Trim();

    /// <summary>
    /// Commas are removed as thousands separators, so "543,210.55" gives 543210.55; infinities are
    /// refused.
    /// </summary>
    private static bool TryNumber(string s, out double v) => double.TryParse(s.Replace(",", string.Empty, StringComparison.Ordinal), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && double.IsFinite(v);

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// <summary>
    /// The plan number needs at least three characters and must start with a letter or digit, as in
    /// "Plan No. LA/123".
    /// </summary>
    [GeneratedRegex(@"(?:survey\s+)?plan\s*(?:no|number|#)\.?\s*[:\-]?\s*(?<v>[A-Z0-9][A-Z0-9/\-\.]{2,})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PlanNumberRx();

    /// <summary>
    /// This pattern is anchored to the end of the line, so it finds only lines where the label has
    /// no name after it.
    /// </summary>
    [GeneratedRegex(@"(?:said\s+to\s+)?belong(?:s|ing)?\s+to\s*$|property\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BelongRx();

    /// <summary>
    /// This pattern is anchored at both ends and must match the whole squashed line.
    /// </summary>
    [GeneratedRegex(@"^at\s+(?<v>\d.*|[A-Z].{5,})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AtRx();

    /// <summary>
    /// A callout needs a decimal part, as in "712,345.80mN", so whole numbers are ignored.
    /// </summary>
    [GeneratedRegex(@"(?<v>[\d,]+\.\d+)\s*m\s*N\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CalloutNorthRx();

    [GeneratedRegex(@"(?<v>[\d,]+\.\d+)\s*m\s*E\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CalloutEastRx();

    /// <summary>
    /// A station name is 1 to 4 letters, an optional space, 1 to 4 digits and an optional letter,
    /// at the start of the line.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<id>[A-Za-z]{1,4}\s?\d{1,4}[A-Za-z]?)\b", RegexOptions.CultureInvariant)]
    private static partial Regex StationNameRx();

    [GeneratedRegex(@"scale\s*[:\-]*\s*1\s*[:/]\s*(?<v>[\d,]{2,7})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ScaleRx();

    /// <summary>
    /// The captured value includes its unit, so "Area: 450 sq m" stores "450 sq m".
    /// </summary>
    [GeneratedRegex(@"area\s*[:\-]*\s*(?<v>[\d,]*\.?\d+\s*(?:sq\.?\s*m(?:et(?:re|er)s?)?\.?|sqm|sq\.?\s*mts?\.?|m2|m²|hectares?|ha)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AreaRx();

    [GeneratedRegex(@"(?:property\s+of|owned\s+by|owner|client)\s*[:\-]?\s*(?<v>.*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OwnerRx();

    [GeneratedRegex(@"(?:situate[d]?\s+(?:at|in)|location)\s*[:\-]?\s*(?<v>.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LocationRx();

    /// <summary>
    /// Both alternatives fill the group v: either a labelled "Street: ..." form, or up to four
    /// words ending in a street word.
    /// </summary>
    [GeneratedRegex(@"(?:street|road|avenue|close|crescent)\s*[:\-]\s*(?<v>.+)$|\b(?<v>(?:\d+[A-Z]?\s+)?[A-Z][A-Za-z']+(?:\s+[A-Za-z']+){0,3}\s+(?:street|road|avenue|close|crescent))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StreetRx();

    /// <summary>
    /// The name is lazy and at most 31 characters before "local government" or "LGA"; earlier
    /// words may be captured too and are trimmed when the name is resolved against the State.
    /// </summary>
    [GeneratedRegex(@"(?<v>[A-Za-z][A-Za-z\-/' ]{1,30}?)\s+(?:local\s+gover[n]?ment(?:\s+area)?|l\.?\s?g\.?\s?a\.?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LgaRx();

    /// <summary>
    /// The capture is lazy, so it takes the shortest run of 3 to 26 characters before STATE.
    /// </summary>
    [GeneratedRegex(@"\b(?<v>[A-Za-z][A-Za-z\- ]{2,25}?)\s+STATE\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StateRx();

    // "N 45d 30'00\" E, 12.34m".
    [GeneratedRegex(@"(?<ns>[NS])\s*(?<deg>\d{1,2})\s*(?:°|d|º|-|\s)\s*(?:(?<min>\d{1,2}(?:\.\d+)?)\s*(?:'|′|-|\s)?\s*(?:(?<sec>\d{1,2}(?:\.\d+)?)\s*(?:""|″)?)?)?\s*(?<ew>[EW])\s*[,:;\-]?\s*(?<dist>\d+(?:\.\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QuadrantLegRx();

    /// <summary>
    /// The lookbehind stops a match from starting inside a longer number. Unlike quadrant bearings,
    /// minutes are required here.
    /// </summary>
    [GeneratedRegex(@"(?<![\d.])(?<deg>\d{1,3})\s*(?:°|º|d)\s*(?<min>\d{1,2})\s*(?:'|′)\s*(?:(?<sec>\d{1,2}(?:\.\d+)?)\s*(?:""|″))?\s*[,:;\-]?\s*(?<dist>\d+(?:\.\d+)?)\s*m?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WholeCircleLegRx();
}
