/*
 * Unit tests for the rules under the import pipeline: PlanInterpreter's row and leg parsing,
 * ParcelReconstructor, TraverseRebuilder, CoordinateTables splitting, PageCalibration,
 * ImportGeometryValidation and OcrSurveyText clean-up, plus PlanFileReader's frame-by-frame image
 * path. Small helpers build text-layer words, coordinate rows, leg annotations and a start item at
 * 1000,2000. Each rule is fed its input directly, without reading a file.
 */
using DalveDex.Data.Import;
using DalveDex.Geometry;
using DalveDex.Recognition;
using DalveDex.Survey;

namespace DalveDex.Tests.Recognition;

public class RecognitionRuleTests
{
    /// <summary>
    /// This is a text-layer word at full confidence. Its box is six units wide per character and 10
    /// high, the same box ListOcr.Word gives OCR words.
    /// </summary>
    private static RecognisedText Pdf(string text, double x, double y) => new(text, x, y, text.Length * 6, 10, 1.0, ValueSource.PdfText);

    /// <summary>
    /// Builds a coordinate row with the given id, x, y and status, at full confidence from the text
    /// layer. The status lets a test put a row under review.
    /// </summary>
    private static RecognisedCoordinate Row(string id, double x, double y, TextRecordStatus status = TextRecordStatus.Valid)
        => new(new TextCoordinateRecord(1, id, id, x, y, null, status, string.Empty), 1.0, ValueSource.PdfText);

    /// <summary>
    /// Builds a leg annotation keyed LEG, whose text is the bearing and distance. The from and to
    /// stations are optional so the station-chain check can be exercised.
    /// </summary>
    private static ImportItem Leg(string text, string? from = null, string? to = null)
        => new(ImportItemKind.Annotation, "LEG", "Bearing and distance", text, 1.0, ValueSource.PdfText, text) { FromStation = from, ToStation = to };

    private static readonly ImportItem Start = new(ImportItemKind.Start, "START", "Start (E,N)", "1000,2000", 1.0, ValueSource.PdfText, "");

    [Fact]
    public void The_interpreter_reads_rows_and_legs_by_their_rules()
    {
        // An ambiguous decimal comma clears the row rather than reading it one way.
        var rows = PlanInterpreter.Interpret([Pdf("Station", 0, 0), Pdf("Easting", 100, 0), Pdf("Northing", 200, 0),
            Pdf("A", 0, 20), Pdf("512,34", 100, 20), Pdf("700000.5", 200, 20)]).Coordinates;
        // The row is still reported but marked Invalid, with both coordinates null. "512,34" could
        // be read either as a decimal or as a thousands group.
        var row = Assert.Single(rows);
        Assert.Equal((TextRecordStatus.Invalid, null, null), (row.Record.Status, row.Record.X, row.Record.Y));

        // Without a heading, small numbers in prose are not coordinates.
        Assert.Empty(PlanInterpreter.Interpret([Pdf("Beacon 12.5 300", 0, 0)]).Coordinates);

        // Quadrant S 30 E converts to a whole-circle bearing of 180 − 30 = 150 degrees.
        Assert.True(PlanInterpreter.TryParseLeg("S 30 E 12.5", out var quadrant));
        Assert.Equal((150, 12.5), (Math.Round(quadrant.Bearing.Degrees, 9), quadrant.DistanceMetres));
        // 45d30'00" gives 45 + 30/60 = 45.5 degrees, and the two leading tokens become the from
        // and to stations.
        Assert.True(PlanInterpreter.TryParseLeg("P1 P2 45d30'00\" 20.5 m", out var whole));
        Assert.Equal((45.5, "P1", "P2"), (Math.Round(whole.Bearing.Degrees, 9), whole.FromStation, whole.ToStation));
        // The seconds of a quadrant bearing are not read again as a whole-circle leg's distance.
        Assert.True(PlanInterpreter.TryParseLeg("N 45d30'15\" E 12.3", out var seconds));
        Assert.Equal(12.3, seconds.DistanceMetres);
        // A quadrant angle over 90 degrees is refused, and so is a text that holds two legs.
        Assert.False(PlanInterpreter.TryParseLeg("N 91 E 10", out _));
        Assert.False(PlanInterpreter.TryParseLeg("45d30' 20.5 m then 90d00' 10 m", out _));
    }

    [Fact]
    public void A_parcel_from_coordinates_drops_the_closing_repeat_and_rows_under_review_and_reports_a_wrong_stated_area()
    {
        // Row X is under review and is left out, and the final repeat of A is dropped as the
        // closing point. The 10 m square has 10 × 10 = 100 m², which differs from the stated 120,
        // so a message is expected.
        var parcel = ParcelReconstructor.FromCoordinates(
            [Row("A", 0, 0), Row("B", 10, 0), Row("X", 99, 99, TextRecordStatus.NeedsReview), Row("C", 10, 10), Row("D", 0, 10), Row("A", 0, 0)], 120);

        Assert.Equal(["A", "B", "C", "D"], parcel.Points.Select(p => p.Id));
        Assert.Equal(100, parcel.AreaSquareMetres, 9);
        Assert.Contains(parcel.Messages, m => m.Contains("states an area of 120.000"));
        Assert.Contains(parcel.Messages, m => m.Contains("left out"));
        // Two points cannot enclose an area, so no parcel is returned.
        Assert.Null(ParcelReconstructor.FromCoordinates([Row("A", 0, 0), Row("B", 1, 0)], null));
        // 1.234 ha × 10 000 = 12 340 m². In "4,500 m²" the comma is read as a thousands separator.
        Assert.Equal(12_340, ParcelReconstructor.ParseArea("1.234 ha"));
        Assert.Equal(4_500, ParcelReconstructor.ParseArea("4,500 m²"));
    }

    [Fact]
    public void A_traverse_is_not_rebuilt_from_an_unreadable_leg_a_broken_station_chain_or_too_few_legs_and_an_open_one_says_so()
    {
        // The legs are numbered from one in messages, and the unreadable second leg stops the
        // rebuild.
        var unreadable = TraverseRebuilder.Rebuild([Start, Leg("90d00' 10 m"), Leg("ninety 10"), Leg("270d00' 10 m")], null, 0.001);
        Assert.Null(unreadable.Parcel);
        Assert.Contains(unreadable.Messages, m => m.StartsWith("Leg 2 ('ninety 10')"));

        // The first leg ends at B but the second starts at C, so the station chain is broken and
        // no parcel is built.
        var broken = TraverseRebuilder.Rebuild([Start, Leg("90d00' 10 m", "A", "B"), Leg("180d00' 10 m", "C", "D"), Leg("270d00' 10 m", "D", "A")], null, 0.001);
        Assert.Null(broken.Parcel);
        Assert.Contains(broken.Messages, m => m.Contains("starts at C, but the previous leg ends at B"));

        // Two legs are too few, and three legs with no start item are also refused.
        Assert.Null(TraverseRebuilder.Rebuild([Start, Leg("90d00' 10 m"), Leg("180d00' 10 m")], null, 0.001).Parcel);
        Assert.Null(TraverseRebuilder.Rebuild([Leg("90d00' 10 m"), Leg("180d00' 10 m"), Leg("270d00' 10 m")], null, 0.001).Parcel);

        // From 1000,2000 the legs go 10 m east, 10 m south, 10 m west and 9 m north, ending at
        // 1000,1999. That is 1 m short of the start. The five corners are the start plus the end
        // of each leg.
        var open = TraverseRebuilder.Rebuild([Start, Leg("90d00' 10 m"), Leg("180d00' 10 m"), Leg("270d00' 10 m"), Leg("0d00' 9 m")], null, 0.001);
        Assert.False(open.Parcel!.Closes);
        Assert.Equal(1, open.Parcel.ClosingErrorMetres!.Value, 9);
        Assert.Equal(5, open.Corners.Count);
        Assert.Contains(open.Messages, m => m.StartsWith("The legs do not close: the last point is 1.000 m"));
    }

    [Fact]
    public void Two_tables_on_one_page_become_two_candidates_each_reviewed_on_its_own_rows()
    {
        string[] header = ["Station", "Easting", "Northing"];
        var texts = new List<RecognisedText>();
        // Table adds a header at top and three rows 20 units apart below it, with columns 100
        // units apart from left. The offset shifts every easting so each table can be recognised
        // by its first easting.
        void Table(double top, double offset, double left = 0)
        {
            texts.AddRange(header.Select((h, c) => Pdf(h, left + c * 100, top)));
            string[] ids = ["A", "B", "C"];
            double[][] at = [[0, 0], [20, 0], [20, 20]];
            for (var r = 0; r < 3; r++)
            {
                texts.Add(Pdf(ids[r], left, top + 20 * (r + 1)));
                texts.Add(Pdf((500000 + offset + at[r][0]).ToString("F3", System.Globalization.CultureInfo.InvariantCulture), left + 100, top + 20 * (r + 1)));
                texts.Add(Pdf((700000 + at[r][1]).ToString("F3", System.Globalization.CultureInfo.InvariantCulture), left + 200, top + 20 * (r + 1)));
            }
        }
        Table(0, 0);
        // The second table sits 200 units lower, with its eastings raised by 1000.
        Table(200, 1000);
        var page = new ImportPage(1, 600, 800, ImportSourceKind.VectorPdf, texts, [], null, 0, 0, []);
        var analysis = new PlanFileAnalysis("two.pdf", ImportSourceKind.VectorPdf, [page], []);

        var candidates = CoordinateTables.Find(analysis);

        Assert.Equal(2, candidates.Count);
        // Candidates come back top table first, and each is reviewed on its own rows only.
        Assert.Equal([501000.0, 501020.0, 501020.0], candidates[1].Review(analysis).Parcel!.Points.Select(p => p.Position.Easting));
        Assert.Equal(500000.0, candidates[0].Review(analysis).Parcel!.Points[0].Position.Easting);

        // Two sets side by side, each with a repeated header 20 units right of its first: each set
        // splits by its headers only.
        texts.Clear();
        Table(0, 0);
        // The four tables form two stacks. The stack at x 0 and 20 and the stack at x 400 and 420
        // each have a lower table shifted 20 units right of the one above. split[3] is the table
        // built with offset 3000.
        Table(200, 1000, 20);
        Table(0, 2000, 400);
        Table(200, 3000, 420);
        var sides = new PlanFileAnalysis("sides.pdf", ImportSourceKind.VectorPdf, [page with { Texts = texts }], []);
        var split = CoordinateTables.Find(sides);
        Assert.Equal(4, split.Count);
        Assert.Equal(503000.0, split[3].Review(sides).Parcel!.Points[0].Position.Easting);
    }

    [Fact]
    public void Page_calibration_fits_page_to_ground_and_refuses_what_cannot_determine_it()
    {
        // Two metres per page unit, page y downward.
        ControlPair Pair(double x, double y) => new(new PagePointD(x, y), new Coordinate(1000 + 2 * x, 5000 - 2 * y));
        // The three pairs are not on one line, and the mapping is exactly two metres per unit, so
        // the fit is exact and the RMS is zero.
        var (calibration, message) = PageCalibration.Solve([Pair(0, 0), Pair(100, 0), Pair(100, 50)]);

        Assert.NotNull(calibration);
        Assert.StartsWith("Calibrated from 3 points", message);
        Assert.Equal(2, calibration.MetresPerUnit, 9);
        Assert.Equal(0, calibration.RmsMetres, 9);
        // The page point (10, 20) maps to easting 1000 + 2 × 10 = 1020 and northing 5000 − 2 × 20
        // = 4960.
        var ground = calibration.ToGround(new PagePointD(10, 20));
        Assert.Equal((1020, 4960), (Math.Round(ground.Easting, 6), Math.Round(ground.Northing, 6)));
        var back = calibration.ToPage(ground);
        Assert.Equal((10, 20), (Math.Round(back.X, 6), Math.Round(back.Y, 6)));

        // One pair, or two pairs at the same page point, cannot determine scale and rotation, so
        // no calibration is returned.
        Assert.Null(PageCalibration.Solve([Pair(0, 0)]).Calibration);
        Assert.Null(PageCalibration.Solve([Pair(5, 5), Pair(5, 5)]).Calibration);
    }

    [Fact]
    public void Geometry_problems_name_coincident_points_a_crossing_boundary_and_too_few_points()
    {
        SurveyPoint P(string id, double e, double n) => new(id, new Coordinate(e, n));

        // In the order A(0,0), B(10,10), C(10,0), D(0,10), edge A–B crosses edge C–D.
        Assert.Contains(ImportGeometryValidation.Problems([P("A", 0, 0), P("B", 10, 10), P("C", 10, 0), P("D", 0, 10)]), m => m.StartsWith("The boundary crosses itself"));
        // D lies exactly on C.
        Assert.Contains(ImportGeometryValidation.Problems([P("A", 0, 0), P("B", 10, 0), P("C", 10, 10), P("D", 10, 10)]), m => m.StartsWith("Points D and C coincide"));
        // Two points give exactly one problem.
        Assert.Single(ImportGeometryValidation.Problems([P("A", 0, 0), P("B", 10, 0)]));
    }

    [Fact]
    public void Ocr_glyphs_are_cleaned_before_reading()
    {
        // The cleaner reads the letter l as the digit 1, a 0 after an angle as a degree sign and
        // "rn" as m, and it closes the gap before the unit.
        Assert.Equal("PT1 145° 30' 12.00mN", OcrSurveyText.Clean("PTl 1450 30' 12.00 rnN"));
    }

    [Fact]
    public async Task A_tiff_is_split_into_pages_by_the_engine_that_decodes_it()
    {
        using var files = new PlanFiles();
        // The file holds only these four bytes; its pages come from FrameOcr, which also acts as
        // the image decoder.
        var path = files.Write("plan.tif", [0x49, 0x49, 0x2A, 0x00]);

        var analysis = await PlanFileReader.AnalyseAsync(path, new FrameOcr(PlanFiles.Png(40, 30), PlanFiles.Png(50, 20)), null, CancellationToken.None);
        // Each decoded frame becomes a page numbered from 1, and its width is that frame's pixel
        // width.
        Assert.Equal([(1, 40.0), (2, 50.0)], analysis.Pages.Select(p => (p.Number, p.Width)));
        Assert.Equal(ImportSourceKind.Image, analysis.Kind);

        // Given no frames, FrameOcr throws, and its message becomes the analysis error word for
        // word.
        var refused = await PlanFileReader.AnalyseAsync(path, new FrameOcr(), null, CancellationToken.None);
        Assert.Equal("The image has more than 60 frames.", refused.Error);
        // With no engine at all, the same file also ends in an error.
        Assert.NotNull((await PlanFileReader.AnalyseAsync(path, null, null, CancellationToken.None)).Error);
    }

    /// <summary>A test engine that also decodes: hands back the frames it was given, or refuses as the desktop's decoder does.</summary>
    private sealed class FrameOcr(params byte[][] frames) : IOcrEngine, IPlanImageDecoder
    {
        public bool IsAvailable => true;
        public string UnavailableReason => string.Empty;
        public Task<IReadOnlyList<RecognisedText>> RecogniseAsync(byte[] image, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<RecognisedText>>([]);
        /// <summary>
        /// Returns the given frames. When it has none, it throws NotSupportedException with the
        /// message the test expects.
        /// </summary>
        public Task<IReadOnlyList<byte[]>> DecodeFramesAsync(byte[] image, CancellationToken cancellationToken)
            => frames.Length > 0 ? Task.FromResult<IReadOnlyList<byte[]>>(frames) : throw new NotSupportedException("The image has more than 60 frames.");
    }
}
