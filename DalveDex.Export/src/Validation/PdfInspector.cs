using System.Globalization;
using System.Text;
using DalveDex.Export.Pdf;
using DalveDex.Layout;
using UglyToad.PdfPig;

namespace DalveDex.Export.Validation;

/// <summary>
/// Reads an exported PDF back and checks that it has a page for every sheet, each the size of
/// its sheet.
/// </summary>
public static class PdfInspector
{
    /// <summary>How far, in points, a page may differ from its sheet's size.</summary>
    private const double PageSizeTolerance = 1.0;

    /// <summary>What the PDF holds, as read back by PdfPig.</summary>
    public static PdfFacts Read(byte[] pdf)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        using var document = PdfDocument.Open(pdf);
        var pages = document.GetPages().ToList();
        return new PdfFacts(
            document.NumberOfPages,
            [.. pages.Select(p => (p.Width, p.Height))],
            Encoding.ASCII.GetString(pdf).Contains("/FontFile", StringComparison.Ordinal),
            pages.Sum(p => p.GetImages().Count()));
    }

    /// <summary>Reads <paramref name="pdf"/> and returns what is wrong with it.</summary>
    public static IReadOnlyList<ExportIssue> Validate(byte[] pdf, PlanDocument document)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        ArgumentNullException.ThrowIfNull(document);

        PdfFacts facts;
        try
        {
            facts = Read(pdf);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return [new ExportIssue(ExportSeverity.Error, $"The PDF that was written could not be read back: {ex.Message}")];
        }

        var issues = new List<ExportIssue>();
        if (facts.PageCount != document.SheetCount)
        {
            issues.Add(new ExportIssue(ExportSeverity.Error, string.Create(CultureInfo.CurrentCulture,
                $"The plan has {document.SheetCount} sheets but the PDF has {facts.PageCount} pages.")));
            return issues;
        }

        for (var i = 0; i < document.Sheets.Count; i++)
        {
            var (width, height) = PdfPlanWriter.SizeInPoints(document.Sheets[i].Layout.Page);
            var (pageWidth, pageHeight) = facts.PageSizesInPoints[i];
            if (Math.Abs(pageWidth - width) > PageSizeTolerance || Math.Abs(pageHeight - height) > PageSizeTolerance)
            {
                issues.Add(new ExportIssue(ExportSeverity.Error, string.Create(CultureInfo.CurrentCulture,
                    $"Page {i + 1} of the PDF is {pageWidth:0.#} × {pageHeight:0.#} pt; its sheet is {width:0.#} × {height:0.#} pt.")));
            }
        }

        return issues;
    }
}
