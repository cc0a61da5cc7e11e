namespace DalveDex.Recognition;

// Written for the build: the dispatcher AnalyseAsync calls, from the limits and readers beside it.
public static partial class PlanFileReader
{
    /// <summary>
    /// Checks the file's type and size, then reads it as a PDF or as a picture. A TIFF is split
    /// into its frames by the OCR engine when it also decodes images, since SkiaSharp reads no
    /// TIFF; each frame becomes a page. A file that cannot be read is a failed analysis, not a throw.
    /// </summary>
    private static async Task<PlanFileAnalysis> AnalyseCoreAsync(string path, IOcrEngine? ocr, IProgress<ImportProgress>? progress, CancellationToken ct)
    {
        var name = Path.GetFileName(path);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (!Extensions.Contains(extension))
            return Failed(name, $"'{extension}' files cannot be imported. Choose a PDF, JPEG, PNG or TIFF plan.");

        byte[] bytes;
        try
        {
            var file = new FileInfo(path);
            if (file.Length > MaximumFileBytes)
                return Failed(name, $"The file is larger than {MaximumFileBytes / (1024 * 1024)} MB. Split or compress it before importing.");
            progress?.Report(new("Opening the file", 0.0));
            bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return Failed(name, $"The file could not be opened ({ex.Message})."); }

        var warnings = new List<string>();
        if (extension == ".pdf") return await ReadPdfAsync(name, bytes, ocr, progress, warnings, ct).ConfigureAwait(false);
        if (extension is not (".tif" or ".tiff") || ocr is not IPlanImageDecoder decoder)
            return await ReadImageAsync(name, bytes, ocr, progress, warnings, ct).ConfigureAwait(false);

        IReadOnlyList<byte[]> frames;
        try { frames = await decoder.DecodeFramesAsync(bytes, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException or IOException or InvalidOperationException)
        { return Failed(name, ex.Message); }
        var pages = new List<ImportPage>();
        foreach (var frame in frames.Take(MaximumPages))
        {
            var read = await ReadImageAsync(name, frame, ocr, progress, warnings, ct).ConfigureAwait(false);
            if (!read.Succeeded) return read;
            pages.Add(read.Pages[0] with { Number = pages.Count + 1 });
        }
        if (pages.Count == 0) return Failed(name, "The picture could not be read. It may be damaged or not an image.");
        return new(name, ImportSourceKind.Image, pages, warnings);
    }
}
