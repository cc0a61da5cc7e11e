/*
 * Turns a PDF or a single picture into a PlanFileAnalysis of pages that carry word positions,
 * vector linework and at most one embedded picture each, with text from OCR where a page or
 * picture holds no real text. AnalyseAsync moves the work off the caller's thread; PDFs are read
 * page by page through ReadPdfPageAsync, which flips coordinates to a top origin and decides
 * whether each page is vector or scanned. Warnings are collected in one shared list across pages.
 * ImportItem holds one value offered for review, and AcceptedImport carries what the user kept.
 */
using System.Globalization;
using DalveDex.Geometry;
using DalveDex.Survey;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Operations;

namespace DalveDex.Recognition;

public static partial class PlanFileReader
{
    /// <summary>
    /// Caps the file size and also the total embedded picture bytes kept across all PDF pages: 250
    /// MiB.
    /// </summary>
    public const long MaximumFileBytes = 250L * 1024 * 1024;
    public const int MaximumPages = 60;

    public static IReadOnlyList<string> Extensions { get; } = [".pdf", ".jpg", ".jpeg", ".png", ".tif", ".tiff"];

    /// <summary>
    /// Runs the core analysis on a thread pool thread so PDF parsing and OCR do not block the
    /// caller; the token can cancel it before it starts.
    /// </summary>
    public static Task<PlanFileAnalysis> AnalyseAsync(string path, IOcrEngine? ocr, IProgress<ImportProgress>? progress, CancellationToken cancellationToken) =>
        Task.Run(() => AnalyseCoreAsync(path, ocr, progress, cancellationToken), cancellationToken);

    private static async Task<PlanFileAnalysis> ReadPdfAsync(string name, byte[] bytes, IOcrEngine? ocr, IProgress<ImportProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        var pages = new List<ImportPage>();
        PdfDocument document;
        try { document = PdfDocument.Open(bytes); }
        catch (Exception ex) when (ex is PdfDocumentFormatException or InvalidOperationException or ArgumentException or IOException) { return Failed(name, $"This is not a readable PDF ({ex.Message}). It may be damaged or password protected."); }
        using (document)
        {
        // Pages past the limit are skipped with a warning rather than failing the whole import.
        var total = Math.Min(document.NumberOfPages, MaximumPages);
        if (document.NumberOfPages > MaximumPages) warnings.Add($"The PDF has {document.NumberOfPages} pages; only the first {MaximumPages} were read.");
        long retainedBytes = 0;
        for (var i = 1; i <= total; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Progress spans 0.05 to 0.65 while reading pages: for 4 pages, page 3 reports 0.05 +
            // 0.60 * 2 / 4 = 0.35.
            progress?.Report(new($"Reading page {i} of {total}", 0.05 + 0.60 * (i - 1) / total));
            var page = await ReadPdfPageAsync(document.GetPage(i), i, ocr, warnings, ct).ConfigureAwait(false);
            retainedBytes += page.Image?.Length ?? 0;
            // The page whose picture pushes the running total over the limit is itself dropped,
            // because the break comes before it is added.
            if (retainedBytes > MaximumFileBytes) { warnings.Add($"Image memory limit reached at page {i}. Later pages were not imported; split the PDF to review them."); break; }
            pages.Add(page);
        }
        }
        if (pages.Count == 0) return Failed(name, "No readable pages were found within the document limits.");
        // One vector page is enough to mark the whole PDF as vector.
        var kind = pages.Any(p => p.Kind == ImportSourceKind.VectorPdf) ? ImportSourceKind.VectorPdf : ImportSourceKind.ImagePdf;
        progress?.Report(new("Plan read", 0.85));
        return new(name, kind, pages, warnings);
    }

    private static async Task<ImportPage> ReadPdfPageAsync(Page page, int number, IOcrEngine? ocr, List<string> warnings, CancellationToken ct)
    {
        var width = page.Width; var height = page.Height;
        var texts = new List<RecognisedText>();
        foreach (var word in page.GetWords())
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(word.Text)) continue;
            // The stored Y is the top edge measured down from the top of the page, so the box
            // extends downward from (X, Y).
            var b = word.BoundingBox;
            // PDF coordinates start at the bottom; the plan model uses a top origin.
            texts.Add(new(word.Text, b.Left, height - b.Top, b.Width, b.Height, 1.0, ValueSource.PdfText));
        }

        var paths = new List<RecognisedPath>();
        try
        {
        foreach (var path in page.Paths)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var sub in path)
            {
                var points = new List<PagePointD>();
                var closed = false;
                foreach (var command in sub.Commands)
                    switch (command)
                    {
                        // Only end points are kept, so a Bezier curve becomes a straight chord and
                        // its control points are lost.
                        case PdfSubpath.Move m: points.Add(new(m.Location.X, height - m.Location.Y)); break;
                        case PdfSubpath.Line l: points.Add(new(l.To.X, height - l.To.Y)); break;
                        case PdfSubpath.BezierCurve c: points.Add(new(c.EndPoint.X, height - c.EndPoint.Y)); break;
                        case PdfSubpath.Close: closed = true; break;
                    }
                // Subpaths with fewer than two points cannot form a line and are dropped.
                if (points.Count >= 2) paths.Add(new(points, closed, path.LineWidth));
            }
        }
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or ArgumentException)
        { warnings.Add($"Page {number}: the linework could not be read ({ex.Message})."); }

        byte[]? image = null; var imageWidth = 0; var imageHeight = 0; double largestArea = 0;
        try
        {
        foreach (var img in page.GetImages())
        {
            // Area is counted in samples (pixels) and computed as a double so large images cannot
            // overflow int.
            var area = (double)img.WidthInSamples * img.HeightInSamples;
            ct.ThrowIfCancellationRequested();
            if (area > 80_000_000) { warnings.Add($"Page {number}: an image exceeds 80 megapixels and was skipped. Reduce its resolution before importing."); continue; }
            // Only the largest usable picture on the page is kept; equal or smaller ones are
            // ignored.
            if (area <= largestArea) continue;
            // A picture is used if PdfPig can give it as PNG, or if its raw bytes begin with the
            // JPEG start marker; other encodings are skipped and do not raise largestArea.
            var candidate = img.TryGetPng(out var png) && png is { Length: > 0 } ? (byte[]?)png
                : LooksLikeJpeg(img.RawMemory.Length > 3 ? img.RawMemory.Span : ReadOnlySpan<byte>.Empty) ? img.RawMemory.ToArray() : null;
            if (candidate is not null) { image = candidate; imageWidth = img.WidthInSamples; imageHeight = img.HeightInSamples; largestArea = area; }
        }
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or ArgumentException)
        { warnings.Add($"Page {number}: its picture could not be read ({ex.Message})."); }

        var notes = new List<string>();
        // A page counts as real text with 15 or more words, or with any words when there is no
        // picture or the interpreter finds coordinates in them. For example, 5 stray words over a
        // scan with no coordinates fall through to the picture branch and OCR.
        bool hasText = texts.Count >= 15 || (texts.Count > 0 && (image is null || PlanInterpreter.Interpret(texts).Coordinates.Count > 0));
        bool hasDrawing = paths.Count >= 10;
        ImportSourceKind kind;
        // Linework alone makes a vector page only when there is no picture, since a scan can also
        // carry a border or frame paths.
        if (hasText || (hasDrawing && image is null))
        {
            kind = ImportSourceKind.VectorPdf;
            notes.Add($"Real text ({texts.Count} words) and {paths.Count} vector paths were read directly from the PDF; nothing was recognised from a picture.");
        }
        else if (image is not null)
        {
            kind = ImportSourceKind.ImagePdf;
            notes.Add("This page is a picture (a scan). Values can only be recognised by OCR and are never exact.");
            if (ocr is not null && ocr.IsAvailable)
            {
                // OCR results are in picture pixels and are scaled to page units: a 612-point page
                // scanned at 2550 pixels gives a factor of 0.24.
                var scaleX = imageWidth > 0 ? width / imageWidth : 1; var scaleY = imageHeight > 0 ? height / imageHeight : 1;
                var recognised = await ocr.RecogniseAsync(image, ct).ConfigureAwait(false);
                // The record copy keeps every other OCR field and scales the optional original
                // region the same way.
                texts.AddRange(recognised.Select(t => t with { X = t.X * scaleX, Y = t.Y * scaleY, Width = t.Width * scaleX, Height = t.Height * scaleY, OriginalRegion = t.OriginalRegion is { } r ? new SourceRegion(r.X * scaleX, r.Y * scaleY, r.Width * scaleX, r.Height * scaleY) : null }));
                notes.Add($"OCR read {recognised.Count} words; they are marked as recognised, not verified.");
            }
            else notes.Add(ocr is null ? "No OCR is available, so no text was read from the picture." : "OCR is not available: " + ocr.UnavailableReason);
        }
        else kind = ImportSourceKind.Unknown;
        if (kind == ImportSourceKind.Unknown) notes.Add("Nothing readable was found on this page.");
        return new(number, width, height, kind, texts, paths, image, imageWidth, imageHeight, notes);
    }

    private static async Task<PlanFileAnalysis> ReadImageAsync(string name, byte[] bytes, IOcrEngine? ocr, IProgress<ImportProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        progress?.Report(new("Reading the picture", 0.1));
        using var imageStream = new SKMemoryStream(bytes);
        using var codec = SKCodec.Create(imageStream);
        // Pictures under 10 pixels a side or over 80 megapixels are rejected before any decode or
        // OCR work.
        if (codec is null || codec.Info.Width < 10 || codec.Info.Height < 10 || (long)codec.Info.Width * codec.Info.Height > 80_000_000)
            return Failed(name, "The picture could not be read. It may be damaged or not an image.");
        var texts = new List<RecognisedText>();
        var notes = new List<string> { "This is a picture. Values can only be recognised by OCR and are never exact; geometry needs calibration before anything is traced." };
        if (ocr is not null && ocr.IsAvailable)
        {
            progress?.Report(new("Recognising text", 0.3));
            texts.AddRange(await ocr.RecogniseAsync(bytes, ct).ConfigureAwait(false));
            notes.Add($"OCR read {texts.Count} words; they are marked as recognised, not verified.");
        }
        else notes.Add(ocr is null ? "No OCR is available, so no text was read from the picture." : "OCR is not available: " + ocr.UnavailableReason);
        progress?.Report(new("Plan read", 0.85));
        // Page size is the pixel size, so OCR coordinates need no scaling here, unlike scanned PDF
        // pages.
        var page = new ImportPage(1, codec.Info.Width, codec.Info.Height, ImportSourceKind.Image, texts, Array.Empty<RecognisedPath>(), bytes, codec.Info.Width, codec.Info.Height, notes);
        return new(name, ImportSourceKind.Image, [page], warnings);
    }

    /// <summary>
    /// Checks only the two-byte JPEG start-of-image marker, not whether the rest decodes.
    /// </summary>
    private static bool LooksLikeJpeg(ReadOnlySpan<byte> raw) => raw.Length > 3 && raw[0] == 0xFF && raw[1] == 0xD8;
    /// <summary>
    /// The failure result carries the reason and an empty warnings array, so warnings gathered so
    /// far are not returned with it.
    /// </summary>
    private static PlanFileAnalysis Failed(string name, string reason) => new(name, ImportSourceKind.Unknown, Array.Empty<ImportPage>(), Array.Empty<string>(), reason);
}

/// <summary>
/// Key and Value can be edited during review, while OriginalValue keeps the constructor value so
/// Corrected can detect edits.
/// </summary>
public sealed class ImportItem(ImportItemKind kind, string key, string label, string value, double confidence, ValueSource source, string evidence)
{
    public ImportItemKind Kind { get; } = kind;
    public string Key { get; set; } = key;
    public string Label { get; } = label;
    public string Value { get; set; } = value;
    /// <summary>
    /// Stays null unless set after construction.
    /// </summary>
    public double? Elevation { get; set; }
    public string? FromStation { get; init; }
    public string? ToStation { get; init; }
    public string OriginalValue { get; } = value;
    public double Confidence { get; } = confidence;
    public ValueSource Source { get; } = source;
    public string Evidence { get; } = evidence;
    public bool Derived { get; init; }
    /// <summary>
    /// Only Field items can start accepted here, because Point always fails the inner test;
    /// Start and LEG items start accepted even though they still need verification.
    /// </summary>
    public bool Accept { get; set; } = kind == ImportItemKind.Start || (kind == ImportItemKind.Annotation && key == "LEG") || ((kind is ImportItemKind.Field or ImportItemKind.Point) && !(kind is ImportItemKind.Point or ImportItemKind.Start || (kind == ImportItemKind.Annotation && key == "LEG") || source == ValueSource.Ocr || confidence < 0.8));
    public bool Verified { get; set; }
    /// <summary>
    /// Setting Verified clears this for every kind, including points and starting coordinates that
    /// always need checking otherwise.
    /// </summary>
    public bool NeedsVerification => !Verified && (Kind is ImportItemKind.Point or ImportItemKind.Start || (Kind == ImportItemKind.Annotation && Key == "LEG") || Source == ValueSource.Ocr || Confidence < 0.8);
    public bool Corrected => !string.Equals(Value, OriginalValue, StringComparison.Ordinal);
    /// <summary>
    /// Formatting uses the invariant culture, so a confidence of 0.734 shows as "73% - verify"
    /// whatever the user's locale.
    /// </summary>
    public string ConfidenceText => NeedsVerification ? string.Create(CultureInfo.InvariantCulture, $"{Confidence * 100:0}% - verify") : Corrected || Verified ? "checked by you" : string.Create(CultureInfo.InvariantCulture, $"{Confidence * 100:0}%");
    /// <summary>
    /// Only points, starting coordinates, LEG annotations and the State field are checked;
    /// everything else, and any value that parses, gives an empty string.
    /// </summary>
    public string Problem => Kind == ImportItemKind.Point && !PlotSession.TryParsePoint(Value, out _)
        ? "Type the point as easting,northing."
        : Kind == ImportItemKind.Start && !PlotSession.TryParsePoint(Value, out _) ? "Type the starting coordinate as easting,northing."
        : Kind == ImportItemKind.Annotation && Key == "LEG" && !PlanInterpreter.TryParseLeg(Value, out _) ? "Type the leg as a bearing and distance, such as 262° 53' 00\" 25.57 m."
        : Kind == ImportItemKind.Field && Key == "State" && !NigerianAdministrativeAreas.TryResolveState(Value, out _) ? "This is not one of Nigeria's States."
        : string.Empty;
}
/// <summary>
/// The closing error, closure flag and coordinate system are optional and stay null unless a
/// traverse result is supplied.
/// </summary>
public sealed record AcceptedImport(
    IReadOnlyDictionary<string, string> Fields,
    IReadOnlyList<SurveyPoint> Points,
    IReadOnlyList<string> Annotations,
    byte[]? ReferenceImage,
    IReadOnlyList<string> Warnings,
    double? ClosingErrorMetres = null,
    bool? TraverseCloses = null,
    string? CoordinateSystem = null)
{
    // Parcels beyond the first; an empty list is the single-parcel case.
    public IReadOnlyList<AcceptedImport> AdditionalParcels { get; init; } = [];
}
