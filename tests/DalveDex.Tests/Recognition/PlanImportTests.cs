/*
 * Drives the plan import pipeline end to end on files that PlanFiles writes to a temp folder:
 * text-layer PDFs, a blank picture, a scanned PDF and several unreadable inputs. Each test runs
 * PlanImportPipeline.RunAsync or PlanFileReader.AnalyseAsync and checks the analysis, parcel,
 * review items and messages. It then sets Verified or Accept on review items and calls Accept to
 * see what would be taken. ListOcr stands in for the OCR engine: it returns fixed words and
 * records the picture it was shown. Passing null for the engine exercises the no-OCR path.
 */
using DalveDex.Recognition;

namespace DalveDex.Tests.Recognition;

public class PlanImportTests
{
    /// <summary>
    /// These title lines are spread first into both text-layer plans, so they sit at the top of the
    /// page. The interpreter reads the plan number, owner and location from them, and the first
    /// test expects the State field to come out of the location text.
    /// </summary>
    private static readonly string[][] Title =
    [
        ["Survey Plan No: LS/123/2024"],
        ["Property of: John Adebayo"],
        ["Situated at: Ikeja, Lagos State"],
    ];

    [Fact]
    public async Task A_plan_with_a_coordinate_table_gives_its_corners_area_and_title_fields()
    {
        using var files = new PlanFiles();
        // Each inner array is one text line, 20 points below the one before, and its cells sit 120
        // points apart, so Station, Easting and Northing form columns. Corners A to D make a 20 m
        // square, and 20 × 20 = 400 matches the stated area, so no message about a stated area is
        // expected.
        var path = files.Pdf("table.pdf", [.. Title,
            ["Area: 400.000 sq m"],
            ["Station", "Easting", "Northing"],
            ["A", "500000.000", "700000.000"],
            ["B", "500020.000", "700000.000"],
            ["C", "500020.000", "699980.000"],
            ["D", "500000.000", "699980.000"]]);

        // No OCR engine is given; everything here comes from the text layer.
        var review = await PlanImportPipeline.RunAsync(path, null, null, CancellationToken.None);

        Assert.Equal(ImportSourceKind.VectorPdf, review.Analysis.Kind);
        Assert.NotNull(review.Parcel);
        Assert.Equal(["A", "B", "C", "D"], review.Parcel.Points.Select(p => p.Id));
        Assert.Equal(400, review.Parcel.AreaSquareMetres, 6);
        Assert.Equal(ValueSource.PdfText, review.Parcel.Source);
        Assert.DoesNotContain(review.Messages, m => m.Contains("states an area"));

        // Corners wait for the surveyor; fields read from the text layer are taken as they stand.
        var candidate = Assert.Single(CoordinateTables.Find(review.Analysis));
        // Review builds the importable table for this candidate from the same analysis the
        // pipeline produced.
        var table = candidate.Review(review.Analysis);
        var accepted = table.Accept();
        Assert.Empty(accepted.Points);
        Assert.Equal("LS/123/2024", accepted.Fields["PlanNumber"]);
        Assert.Equal("John Adebayo", accepted.Fields["Owner"]);
        Assert.Equal("Ikeja, Lagos State", accepted.Fields["Location"]);
        Assert.Equal("Lagos", accepted.Fields["State"]);

        // A corner passes Accept only once it is both verified and accepted; setting just one of
        // the two is not what this test checks.
        foreach (var corner in table.Items.Where(i => i.Kind == ImportItemKind.Point)) { corner.Verified = true; corner.Accept = true; }
        var points = table.Accept().Points;
        Assert.Equal(4, points.Count);
        // points[1] is corner B, whose easting is 500000 + 20 = 500020.
        Assert.Equal(500020, points[1].Position.Easting);
        Assert.Empty(ImportGeometryValidation.Problems(points));
    }

    [Fact]
    public async Task A_plan_with_bearings_and_distances_is_rebuilt_into_a_closed_traverse_with_its_misclose()
    {
        using var files = new PlanFiles();
        // The legs run east, south, west and north. The first is 20.05 m and the others 20 m, so
        // the traverse ends 0.05 m east of its start, which is the expected misclose.
        var path = files.Pdf("legs.pdf", [.. Title,
            ["Start", "500000.00", "700000.00"],
            ["A B 90d00'00\" 20.05 m"],
            ["B C 180d00'00\" 20.00 m"],
            ["C D 270d00'00\" 20.00 m"],
            ["D A 0d00'00\" 20.00 m"]]);

        var review = await PlanImportPipeline.RunAsync(path, null, null, CancellationToken.None);

        var parcel = review.Parcel;
        Assert.NotNull(parcel);
        Assert.Equal(ValueSource.Computed, parcel.Source);
        Assert.True(parcel.Closes);
        Assert.Equal(0.05, parcel.ClosingErrorMetres!.Value, 6);
        Assert.Equal(["A", "B", "C", "D"], parcel.Points.Select(p => p.Id));
        // B = start easting 500000.00 + 20.05 m due east = 500020.05.
        Assert.Equal(500020.05, parcel.Points[1].Position.Easting, 6);
        // Each of the four legs is also kept as an annotation item keyed LEG, alongside the
        // rebuilt corners.
        Assert.Equal(4, review.Items.Count(i => i.Kind == ImportItemKind.Annotation && i.Key == "LEG"));

        // The start point is unchecked, so the rebuilt corners are listed but not yet accepted.
        var corners = review.Items.Where(i => i.Kind == ImportItemKind.Point).ToList();
        Assert.All(corners, c => Assert.True(c.Derived && !c.Accept));
        foreach (var corner in corners) corner.Accept = true;
        var accepted = review.Accept();
        Assert.Equal(4, accepted.Points.Count);
        Assert.Equal(0.05, accepted.ClosingErrorMetres!.Value, 6);
        Assert.True(accepted.TraverseCloses);
        Assert.Equal("John Adebayo", accepted.Fields["Owner"]);
    }

    [Fact]
    public async Task Another_file_type_a_damaged_pdf_or_an_oversized_file_is_a_failed_analysis()
    {
        using var files = new PlanFiles();
        // There are four bad inputs: an unsupported extension, a PDF header with no PDF body, a
        // file one byte over PlanFileReader.MaximumFileBytes and a .png holding text. A fifth path
        // names a file that is never written.
        var word = files.Write("plan.docx", [1, 2, 3]);
        var damaged = files.Write("plan.pdf", "%PDF-1.7\nnot really a pdf"u8.ToArray());
        var huge = files.Write("huge.pdf", []);
        // SetLength makes the file oversized without writing any content into it.
        using (var stream = File.OpenWrite(huge)) stream.SetLength(PlanFileReader.MaximumFileBytes + 1);
        var picture = files.Write("plan.png", "not a picture"u8.ToArray());

        foreach (var path in new[] { word, damaged, huge, picture, Path.Combine(Path.GetDirectoryName(word)!, "missing.pdf") })
        {
            var review = await PlanImportPipeline.RunAsync(path, null, null, CancellationToken.None);
            Assert.False(review.Analysis.Succeeded, path);
            Assert.NotNull(review.Analysis.Error);
            // The analysis error must also reach the review's messages, and no parcel or items may
            // come out of a failed analysis.
            Assert.Contains(review.Analysis.Error, review.Messages);
            Assert.Null(review.Parcel);
            Assert.Empty(review.Items);
        }
    }

    [Fact]
    public async Task A_picture_is_read_through_the_ocr_engine_and_nothing_it_reads_is_taken_unchecked()
    {
        using var files = new PlanFiles();
        // The picture is blank white; every word comes from ListOcr, and only its size of 400 by
        // 300 is checked on the page.
        var path = files.Write("scan.png", PlanFiles.Png(400, 300));
        // Words are placed in picture pixels: a header at y 40, then rows A, B and C 20 px apart,
        // with columns at x 20, 140 and 260. A, B and C form a right triangle with 20 m sides, so
        // the area is 20 × 20 / 2 = 200 square metres.
        var ocr = new ListOcr(
            ListOcr.Word("Property of: John Adebayo", 20, 10),
            ListOcr.Word("Station", 20, 40), ListOcr.Word("Easting", 140, 40), ListOcr.Word("Northing", 260, 40),
            ListOcr.Word("A", 20, 60), ListOcr.Word("500000.000", 140, 60), ListOcr.Word("700000.000", 260, 60),
            ListOcr.Word("B", 20, 80), ListOcr.Word("500020.000", 140, 80), ListOcr.Word("700000.000", 260, 80),
            ListOcr.Word("C", 20, 100), ListOcr.Word("500020.000", 140, 100), ListOcr.Word("699980.000", 260, 100));

        var review = await PlanImportPipeline.RunAsync(path, ocr, null, CancellationToken.None);

        var page = Assert.Single(review.Analysis.Pages);
        Assert.Equal(ImportSourceKind.Image, page.Kind);
        Assert.Equal((400, 300), (page.Width, page.Height));
        Assert.NotNull(review.Parcel);
        Assert.Equal(ValueSource.Ocr, review.Parcel.Source);
        Assert.Equal(200, review.Parcel.AreaSquareMetres, 6);
        Assert.Contains(review.Messages, m => m.Contains("read by OCR"));
        // OCR is capped at 0.6 and always needs verifying, so the owner field is not accepted on its own.
        var owner = Assert.Single(review.Items, i => i.Key == "Owner");
        Assert.True(owner.NeedsVerification && !owner.Accept && owner.Confidence <= PlanInterpreter.OcrConfidence);
        // Every OCR item needs verification, so accepting now takes no fields at all.
        Assert.Empty(review.Accept().Fields);
        Assert.Contains(review.Items, i => i.Kind == ImportItemKind.ReferenceImage);

        // The same picture run with no engine yields no parcel, and its messages say OCR is
        // unavailable.
        var unread = await PlanImportPipeline.RunAsync(path, null, null, CancellationToken.None);
        Assert.Null(unread.Parcel);
        Assert.Contains(unread.Messages, m => m.StartsWith("No OCR is available"));
    }

    [Fact]
    public async Task A_scanned_pdf_page_goes_to_ocr_and_its_words_are_scaled_from_pixels_to_the_page()
    {
        using var files = new PlanFiles();
        // The scan is a 1190 by 1684 pixel image stretched over a whole A4 page.
        var path = files.ScannedPdf("scan.pdf", 1190, 1684);
        var ocr = new ListOcr(ListOcr.Word("Owner: John Adebayo", 200, 400));

        var analysis = await PlanFileReader.AnalyseAsync(path, ocr, null, CancellationToken.None);

        Assert.Equal(ImportSourceKind.ImagePdf, analysis.Kind);
        var page = Assert.Single(analysis.Pages);
        Assert.NotNull(ocr.Seen);
        Assert.Equal((1190, 1684), (page.ImageWidth, page.ImageHeight));
        var word = Assert.Single(page.Texts);
        // Word positions are scaled from image pixels to page units. x = 200 px becomes 200 ×
        // page.Width / 1190, and y = 400 px becomes 400 × page.Height / 1684.
        Assert.Equal(200 * page.Width / 1190, word.X, 6);
        Assert.Equal(400 * page.Height / 1684, word.Y, 6);
    }
}
