using DalveDex.Recognition;
using SkiaSharp;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace DalveDex.Tests.Recognition;

/// <summary>Plan files the tests write: text-layer PDFs, a scanned PDF and a plain picture, in a temp folder.</summary>
internal sealed class PlanFiles : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("dalvedex-plan-").FullName;

    public string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>A one-page PDF whose lines are written top down; cells in a line are placed in columns 120 points apart.</summary>
    public string Pdf(string name, params string[][] lines)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        for (var i = 0; i < lines.Length; i++)
            for (var c = 0; c < lines[i].Length; c++)
                page.AddText(lines[i][c], 10, new PdfPoint(50 + (c * 120), 780 - (i * 20)), font);
        return Write(name, builder.Build());
    }

    /// <summary>A white picture, as PNG bytes.</summary>
    public static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.White);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>A scan: a PDF page that holds only a picture.</summary>
    public string ScannedPdf(string name, int width, int height)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        page.AddPng(Png(width, height), new PdfRectangle(0, 0, page.PageSize.Width, page.PageSize.Height));
        return Write(name, builder.Build());
    }

    public void Dispose() => Directory.Delete(folder, true);
}

/// <summary>A test OCR engine: hands back the words it was given, in picture pixels, and keeps the picture it was shown.</summary>
internal sealed class ListOcr(params RecognisedText[] words) : IOcrEngine
{
    public byte[]? Seen { get; private set; }
    public bool IsAvailable => true;
    public string UnavailableReason => string.Empty;

    public Task<IReadOnlyList<RecognisedText>> RecogniseAsync(byte[] image, CancellationToken cancellationToken)
    {
        Seen = image;
        return Task.FromResult<IReadOnlyList<RecognisedText>>(words);
    }

    public static RecognisedText Word(string text, double x, double y) => new(text, x, y, text.Length * 6, 10, 0.95, ValueSource.Ocr);
}
