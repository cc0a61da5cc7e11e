using DalveDex.Export.Dxf;
using DalveDex.Export.Kml;
using DalveDex.Export.Validation;
using DalveDex.Export.Pdf;
using DalveDex.Export.Images;
using DalveDex.Layout;

namespace DalveDex.Export;

/// <summary>
/// Writes a planned document to disk and reports what came out of it.
/// </summary>
/// <remarks>
/// <para>
/// Every file is written under a temporary name, discarded when writing or
/// reading back fails, and only then moved over the final name.  When several
/// sheets are written of which one fails, the sheets written earlier do not
/// survive the failure.
/// </para>
/// </remarks>
public static class PlanExporter
{
    /// <summary>
    /// Appended to the full output name, so "plan.pdf" is written first as "plan.pdf.exporting" in
    /// the same folder. The final step is then a rename within that folder, and a half-written file
    /// never carries the real name.
    /// </summary>
    private const string PartialSuffix = ".exporting";
    /// <summary>
    /// Writes <paramref name="document"/> in the form <paramref name="request"/> asks for.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Validation problems become issues rather than exceptions, so the caller
    /// can tell the owner what went wrong and what to do about it.
    /// </para>
    ///
    /// <para>
    /// <paramref name="progress"/> may be delivered on another thread and is
    /// advisory — the method does not wait for it to be handled.
    /// </para>
    /// </remarks>
    public static ExportResult Export(
        PlanDocument document,
        ExportRequest request,
        IProgress<ExportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(request);

        // Layout errors stop the export before the disk is touched. Warnings are kept and returned
        // with the result.
        var issues = LayoutValidator.Validate(document).ToList();
        if (issues.Any(i => i.Severity == ExportSeverity.Error))
            return new ExportResult(false, [], issues);

        // Checked before anything is written, so a refusal creates no partial file. The Commit
        // step replaces files without asking again.
        if (File.Exists(request.OutputPath) && !request.Overwrite)
        {
            issues.Add(new ExportIssue(ExportSeverity.Error,
                Path.GetFileName(request.OutputPath) +
                " already exists and the export was not told it could replace it."));
            return new ExportResult(false, [], issues);
        }

        progress?.Report(new ExportProgress("Preparing the sheet", 0.05));

        try
        {
            IReadOnlyList<string> written;
            IReadOnlyList<ExportIssue> formatIssues;
            (written, formatIssues) = request.Format switch
            {
                ExportFormat.Pdf => ExportPdf(document, request, progress, cancellationToken),
                ExportFormat.Png => ExportPng(document, request, progress, cancellationToken),
                ExportFormat.Dxf => ExportDxf(document, request, progress, cancellationToken),
                ExportFormat.Kml => ExportKml(document, request, kmz: false, progress),
                ExportFormat.Kmz => ExportKml(document, request, kmz: true, progress),
                _ => throw new NotSupportedException($"BRIDADEX cannot export {request.Format} yet."),
            };

            issues.AddRange(formatIssues);

            if (issues.Any(i => i.Severity == ExportSeverity.Error))
            {
                // PNG sheets are committed one by one. If a later sheet fails, the sheets already
                // moved into place are removed here, so a failed export leaves no partial set
                // behind.
                foreach (var path in written) TryDelete(path);
                return new ExportResult(false, [], issues);
            }

            progress?.Report(new ExportProgress("Done", 1.0));
            // Returns warnings alongside success, so the caller can still show them.
            return new ExportResult(true, written, issues);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not "something went wrong", and a caller that asked to cancel expects the
            // cancellation to surface rather than turned into an issue list and a referenceId.
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or NotSupportedException)
        {
            // Eight uppercase hex characters, such as "3F9A0C1B", which are short enough for an
            // owner to read out when reporting the failure.
            var referenceId = Guid.NewGuid()
                .ToString("N", System.Globalization.CultureInfo.InvariantCulture)
                .Substring(0, 8)
                .ToUpperInvariant();
            issues.Add(new ExportIssue(ExportSeverity.Error, DescribeFailure(request, exception)));
            return new ExportResult(false, [], issues, referenceId);
        }
        // Not caught broadly here: an unhandled OutOfMemoryException, StackOverflowException or thread
        // abort is not an "issue" to put in a report, and catching it would only hide the real bug.
    }

    /// <summary>
    /// States what went wrong in words the owner can act on.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="IOException"/>'s own message is often terse ("The process cannot
    /// access the file '<c>...</c>' because it is being used by another process"),
    /// so this wraps it with what the owner was trying to do.
    /// Anything else — a problem with the drawing itself — is
    /// described plainly rather than mislabelled as a file error.
    /// </para>
    ///
    /// <para>
    /// The format is named because "writing the file" means a different thing to
    /// an owner asking for a PDF than to one asking for a KML.
    /// </para>
    /// </remarks>
    public static string DescribeFailure(ExportRequest request, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(exception);

        var what = request.Format switch
        {
            ExportFormat.Pdf => "PDF export failed",
            ExportFormat.Png => "Image export failed",
            ExportFormat.Dxf => "DXF export failed",
            ExportFormat.Kml => "KML export failed",
            ExportFormat.Kmz => "KMZ export failed",
            _ => "The export failed",
        };

        var where = exception switch
        {
            // UnauthorizedAccessException does not derive from IOException, so it needs its own
            // arm. Any other exception that reaches this point came from preparing the drawing
            // rather than from the file system.
            UnauthorizedAccessException => "because BRIDADEX is not allowed to write there",
            IOException => "while writing the output file",
            _ => "while preparing the drawing",
        };

        return $"{what} {where}. {exception.Message}";
    }

    private static (IReadOnlyList<string> Written, IReadOnlyList<ExportIssue> Issues) ExportPdf(
        PlanDocument document,
        ExportRequest request,
        IProgress<ExportProgress>? progress,
        CancellationToken cancellationToken)
    {
        var finalPath = request.OutputPath;
        var partial = finalPath + PartialSuffix;

        // The stream is disposed before the read-back below, so the inspector sees the complete,
        // flushed file.
        IReadOnlyList<ExportIssue> issues;
        try
        {
            using (var stream = File.Create(partial))
                PdfPlanWriter.Write(document, stream, request.Metadata, progress, cancellationToken);

            progress?.Report(new ExportProgress("Checking the PDF", 0.9));
            issues = PdfInspector.Validate(File.ReadAllBytes(partial), document);
        }
        catch
        {
            TryDelete(partial);
            throw;
        }

        if (issues.Any(i => i.Severity == ExportSeverity.Error))
        {
            TryDelete(partial);
            return ([], issues);
        }

        // Only reached after validation passes, so the final name always holds a file that was
        // read back successfully.
        Commit(partial, finalPath);
        return ([finalPath], issues);
    }

    private static (IReadOnlyList<string> Written, IReadOnlyList<ExportIssue> Issues) ExportPng(
        PlanDocument document,
        ExportRequest request,
        IProgress<ExportProgress>? progress,
        CancellationToken cancellationToken)
    {
        var written = new List<string>();
        var issues = new List<ExportIssue>();

        foreach (var sheet in document.Sheets)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var finalPath = PngPlanWriter.PathFor(request.OutputPath, sheet);

            if (File.Exists(finalPath) && !request.Overwrite)
            {
                issues.Add(new ExportIssue(ExportSeverity.Error,
                    Path.GetFileName(finalPath) +
                    " already exists and the export was not told it could replace it."));
                // Stops at the first blocked sheet. Only sheets that were fully committed are in
                // the written list, and those are the ones removed by the caller.
                break;
            }

            progress?.Report(new ExportProgress(
                string.Create(System.Globalization.CultureInfo.CurrentCulture, $"Rendering sheet {sheet.Number} of {sheet.SheetCount}"),
                (sheet.Number - 1) / (double)document.SheetCount));

            var partial = finalPath + PartialSuffix;
            try
            {
                using (var stream = File.Create(partial))
                    PngPlanWriter.WriteSheet(document, sheet, request.DotsPerInch, stream);

                // The expected pixel size comes from the page and DPI, so a sheet rendered at the
                // wrong size is caught as a validation issue.
                var (width, height) = PngPlanWriter.PixelSize(sheet.Layout.Page, request.DotsPerInch);
                issues.AddRange(PngInspector.Validate(File.ReadAllBytes(partial), width, height));
            }
            catch
            {
                TryDelete(partial);
                foreach (var path in written) TryDelete(path);
                throw;
            }

            if (issues.Any(i => i.Severity == ExportSeverity.Error))
            {
                TryDelete(partial);
                // The error check covers every issue collected so far, but only errors stop the
                // loop. Warnings from earlier sheets let later sheets continue.
                break;
            }

            Commit(partial, finalPath);
            written.Add(finalPath);
        }

        return (written, issues);
    }

    private static (IReadOnlyList<string> Written, IReadOnlyList<ExportIssue> Issues) ExportDxf(
        PlanDocument document,
        ExportRequest request,
        IProgress<ExportProgress>? progress,
        CancellationToken cancellationToken)
    {
        var finalPath = request.OutputPath;
        var partial = finalPath + PartialSuffix;

        // The DXF writer creates the partial file itself from the path it is given. The validator
        // then reads it back by path rather than from bytes.
        IReadOnlyList<ExportIssue> issues;
        try
        {
            DxfPlanWriter.Write(document, partial, request.Dxf, request.Metadata, progress, cancellationToken);

            progress?.Report(new ExportProgress("Reading the DXF back", 0.9));
            issues = DxfValidator.Validate(partial, document, request.Dxf);
        }
        catch
        {
            TryDelete(partial);
            throw;
        }

        if (issues.Any(i => i.Severity == ExportSeverity.Error))
        {
            TryDelete(partial);
            return ([], issues);
        }

        Commit(partial, finalPath);
        return ([finalPath], issues);
    }

    private static (IReadOnlyList<string> Written, IReadOnlyList<ExportIssue> Issues) ExportKml(
        PlanDocument document,
        ExportRequest request,
        bool kmz,
        IProgress<ExportProgress>? progress)
    {
        progress?.Report(new ExportProgress("Converting the parcel to latitude and longitude", 0.3));

        // A blank title falls back to the output file's name without its extension, so "lot12.kmz"
        // becomes "lot12".
        var title = string.IsNullOrWhiteSpace(request.Metadata.Title) ? Path.GetFileNameWithoutExtension(request.OutputPath) : request.Metadata.Title;
        var (plan, issues) = ParcelKml.Prepare(new KmlParcel(
            title,
            request.Metadata.CoordinateSystem,
            document.Survey.Points));

        // A null plan means the parcel could not be converted. No file has been created at this
        // point, so there is nothing to delete.
        if (plan is null) return ([], issues);

        var finalPath = request.OutputPath;
        var partial = finalPath + PartialSuffix;

        IEnumerable<ExportIssue> readBack;
        try
        {
            if (kmz) ParcelKml.WriteKmz(plan, partial);
            else
                ParcelKml.WriteKml(plan, partial);

            progress?.Report(new ExportProgress(kmz ? "Reading the KMZ back" : "Reading the KML back", 0.9));
            readBack = ParcelKml.Validate(partial, plan);
        }
        catch
        {
            TryDelete(partial);
            throw;
        }

        // Conversion issues from the plan are reported together with read-back issues, and an
        // error from either one discards the file.
        var all = new List<ExportIssue>(plan.Issues);
        all.AddRange(readBack);

        if (all.Any(i => i.Severity == ExportSeverity.Error))
        {
            TryDelete(partial);
            return ([], all);
        }

        Commit(partial, finalPath);
        return ([finalPath], all);
    }

    /// <summary>
    /// Replaces <paramref name="target"/> with the finished <paramref name="partial"/>
    /// file.
    /// </summary>
    private static void Commit(string partial, string target) => File.Move(partial, target, overwrite: true);

    /// <summary>
    /// Removes a file that was being exported when something went wrong.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Best-effort and quiet: the export is already reporting its own problem
    /// in the result, and leaving a stray partial file behind only clutters an
    /// output folder the owner did not ask BRIDADEX to write into.
    /// </para>
    /// </remarks>
    private static void TryDelete(string path)
    {
        try
        {
            // Checking for existence first keeps a missing file from counting as a failure. Any
            // remaining I/O or access error is ignored.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Nothing useful to do about it.
        }
    }
}
