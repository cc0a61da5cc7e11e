/*
 * Renders one plan sheet to a PNG in a caller-supplied stream. WriteSheet uses PixelSize to turn
 * page size and resolution into pixel dimensions, rejects images beyond MaximumPixelsPerSide,
 * draws the sheet on a Skia raster surface through PlanRenderer, then encodes a snapshot. PathFor
 * names one file per sheet when a document has several.
 */
using DalveDex.Layout;
using DalveDex.Layout.Rendering;
using DalveDex.Rendering.Skia;
using SkiaSharp;

namespace DalveDex.Export.Images;

/// <summary>
/// Writes one plan sheet, drawn from the model, as a PNG.
/// </summary>
public static class PngPlanWriter
{
    public const int MaximumPixelsPerSide = 20_000;

    /// <summary>
    /// Each side is rounded to the nearest pixel and clamped to at least 1, so a tiny page still
    /// gives a valid size.
    /// </summary>
    public static (int Width, int Height) PixelSize(PageRect page, double dotsPerInch)
    {
        double pixelsPerMillimetre = PageUnits.PixelsPerMillimetre(dotsPerInch);
        return (
            Math.Max(1, (int)Math.Round(page.Width * pixelsPerMillimetre)),
            Math.Max(1, (int)Math.Round(page.Height * pixelsPerMillimetre)));
    }

    public static string PathFor(string basePath, PlanSheet sheet)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(basePath);
        ArgumentNullException.ThrowIfNull(sheet);

        // A single-sheet document keeps the base path; otherwise out/plan.png for sheet 2 becomes
        // out/plan-sheet2.png.
        if (sheet.SheetCount <= 1)
        {
            return basePath;
        }

        string folder = Path.GetDirectoryName(basePath) ?? string.Empty;
        string name = Path.GetFileNameWithoutExtension(basePath);
        string extension = Path.GetExtension(basePath);
        return Path.Combine(folder, string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{name}-sheet{sheet.Number}{extension}"));
    }

    public static void WriteSheet(PlanDocument document, PlanSheet sheet, double dotsPerInch, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dotsPerInch);

        (int wide, int tall) = PixelSize(sheet.Layout.Page, dotsPerInch);

        // Checked before allocation, so an oversized request fails with a readable message instead
        // of attempting a huge bitmap.
        if (wide > MaximumPixelsPerSide || tall > MaximumPixelsPerSide)
        {
            throw new InvalidOperationException(string.Create(
                System.Globalization.CultureInfo.CurrentCulture,
                $"{sheet.Layout.Paper.Name} at {dotsPerInch:F0} dpi is {wide} × {tall} pixels, which is larger than BRIDADEX will produce. Choose a lower resolution."));
        }

        using var surface = SKSurface.Create(new SKImageInfo(wide, tall, SKColorType.Bgra8888, SKAlphaType.Premul));

        // SKSurface.Create returns null when the surface cannot be created.
        if (surface is null)
        {
            throw new InvalidOperationException(string.Create(
                System.Globalization.CultureInfo.CurrentCulture,
                $"There was not enough memory for a {wide} × {tall} pixel image."));
        }

        using (var drawing = new SkiaDrawingSurface(surface.Canvas, new Rendering.ScreenSize(wide, tall)))
        {
            PlanRenderer.RenderSheet(
                drawing,
                document,
                sheet,
                PageTransform.AtResolution(dotsPerInch),
                drawPageEdge: false);
        }

        // Runs after the drawing wrapper is disposed, so all drawing reaches the pixels before the
        // snapshot.
        surface.Canvas.Flush();

        using SKImage image = surface.Snapshot();
        using SKData data = image.Encode(SKEncodedImageFormat.Png, quality: 100);
        // The stream is flushed but not closed; the caller owns it.
        data.SaveTo(stream);
        stream.Flush();
    }
}
