/*
 * Renders a plan document to PDF through SkiaSharp, one page per sheet. Write opens a Skia PDF
 * document on the caller's stream. For each sheet it checks cancellation, reports progress, sizes
 * a page from the sheet layout and draws the sheet with a points-based page transform. The
 * document is closed and the stream flushed only after the last sheet.
 */
using DalveDex.Layout;
using DalveDex.Layout.Rendering;
using DalveDex.Rendering;
using DalveDex.Rendering.Skia;

using SkiaSharp;

namespace DalveDex.Export.Pdf;

public static class PdfPlanWriter {
    public const double PointsPerInch = 72.0;

    public static PageTransform PageTransformForPdf() => PageTransform.AtResolution(PointsPerInch);

    /// <summary>
    /// The page rectangle is treated as millimetres. For example, 210 mm becomes 210 / 25.4 × 72,
    /// about 595.3 points.
    /// </summary>
    public static (double Width, double Height) SizeInPoints(PageRect page) {
        double width = PageUnits.FromMillimetres(page.Width, LengthUnit.Point);
        double height = PageUnits.FromMillimetres(page.Height, LengthUnit.Point);
        return (width, height);
    }

    public static void Write(PlanDocument document, Stream stream, ExportMetadata metadata, IProgress<ExportProgress>? progress = null, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(metadata);
        SKDocumentPdfMetadata skMetadata = new SKDocumentPdfMetadata {
            Title = metadata.Title,
            Author = metadata.Surveyor,
            Subject = metadata.DescribeSubject(),
            Creator = metadata.ApplicationVersion,
            Producer = metadata.ApplicationVersion,
            Keywords = metadata.Template,
            Creation = System.DateTime.Now,
            RasterDpi = 7200f,
        };
        using SKDocument skDocument = SKDocument.CreatePdf(stream, skMetadata) ?? throw new InvalidOperationException("Skia declined to open a PDF document.");
        PageTransform transform = PageTransformForPdf();
        for (int index = 0; index < document.Sheets.Count; index++) {
            cancellationToken.ThrowIfCancellationRequested();
            PlanSheet sheet = document.Sheets[index];
            (double pageWidth, double pageHeight) = SizeInPoints(sheet.Layout.Page);
            // The fraction is taken before the sheet is drawn. With 4 sheets it reports 0, 0.25,
            // 0.5 and 0.75, never 1.
            progress?.Report(new ExportProgress($"Rendering sheet {sheet.Number} of {sheet.SheetCount}", (double) index / document.Sheets.Count));
            SKCanvas canvas = skDocument.BeginPage((float) pageWidth, (float) pageHeight);
            try {
                using SkiaDrawingSurface surface = new SkiaDrawingSurface(canvas, new ScreenSize(pageWidth, pageHeight));
                PlanRenderer.RenderSheet(surface, document, sheet, transform, false);
            } finally {
                // Calling EndPage in finally keeps BeginPage and EndPage paired, even when
                // rendering throws.
                skDocument.EndPage();
            }
        }
        // Close completes the PDF output before the stream is flushed.
        skDocument.Close();
        stream.Flush();
    }
}
