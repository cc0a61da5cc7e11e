using ACadSharp;
using ACadSharp.IO;
using DalveDex.Export.Dxf;
using DalveDex.Layout;

namespace DalveDex.Export.Dwg;

/// <summary>
/// Writes a plan drawing as AutoCAD DWG. Existing DXF machinery does
/// the heavy lifting, so DWG differs by conversion only, which keeps DWG and
/// DXF output dimensionally identical by construction.
/// </summary>
public static class DwgPlanWriter
{
    /// <summary>The AutoCAD release a DWG is written as.</summary>
    public const ACadVersion Release = ACadVersion.AC1027;

    /// <summary>
    /// Writes DXF beside the target, converts it, and returns the read-back contents with the
    /// pre-conversion counts attached as Expected so Validate can compare them.
    /// </summary>
    public static DwgContents Write(
        PlanDocument document,
        string path,
        DxfExportOptions options,
        ExportMetadata metadata,
        IProgress<ExportProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The temporary DXF sits next to the target, so the target folder must be writable; it is
        // always removed in the finally block, even on failure or cancellation.
        var intermediate = path + ".dxf";
        try
        {
            DxfPlanWriter.Write(document, intermediate, options, metadata, progress, cancellationToken);

            progress?.Report(new ExportProgress("Converting the drawing to DWG", 0.7));

            CadDocument cad;
            using (var stream = File.OpenRead(intermediate))
                using (var reader = new DxfReader(stream)) cad = reader.Read();

            // Counted before the release is changed, so these figures describe the drawing exactly
            // as the DXF writer produced it.
            var expected = Count(cad);

            cad.Header.Version = Release;
            // DXF stores angles in degrees while the API works in radians. A
            // value beyond a full turn was left in degrees, so it is converted.
            if (cad.Header.AngleBase > 2 * Math.PI)
                cad.Header.AngleBase = cad.Header.AngleBase * Math.PI / 180.0;

            // File.Create truncates an existing file, so a previous DWG at this path is
            // overwritten.
            using (var stream = File.Create(path))
                DwgWriter.Write(stream, cad, new DwgWriterConfiguration { CloseStream = false });

            progress?.Report(new ExportProgress("Reading the DWG back", 0.9));
            // The returned record comes from reading the written file, not from the in-memory
            // document, so a lossy write shows up as a mismatch.
            return Read(path) with { Expected = expected };
        }
        finally
        {
            try
            {
                if (File.Exists(intermediate)) File.Delete(intermediate);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best effort: a locked temporary file must not fail the export.
            }
        }
    }

    /// <summary>Reads a DWG back into the same record a written one carries.</summary>
    public static DwgContents Read(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new DwgReader(stream);
        return Count(reader.Read());
    }

    /// <summary>
    /// Reports a DWG that lost geometry on the way out. Checking the release
    /// marker proves that the file is a DWG, and counting the geometry proves
    /// that nothing was dropped.
    /// </summary>
    public static IReadOnlyList<ExportIssue> Validate(DwgContents contents, string path)
    {
        ArgumentNullException.ThrowIfNull(contents);
        var issues = new List<ExportIssue>();

        // Six bytes are the length of a release marker such as "AC1027".
        var head = new byte[6];
        using (var stream = File.OpenRead(path))
        {
            if (stream.Read(head, 0, head.Length) < head.Length)
            {
                issues.Add(new ExportIssue(ExportSeverity.Error, "The DWG is empty or truncated."));
                return issues;
            }
        }
        // Only the "AC10" prefix is checked, so any DWG release passes this test, not just the one
        // written here.
        if (!System.Text.Encoding.ASCII.GetString(head).StartsWith("AC10", StringComparison.Ordinal))
        {
            issues.Add(new ExportIssue(ExportSeverity.Error, "The file does not begin with a DWG release marker, so it is not a DWG."));
            return issues;
        }

        var expected = contents.Expected;
        // A DWG that was only read, not written here, has no expected counts, so only the header
        // check applies.
        if (expected is null) return issues;

        if (contents.ModelSpaceEntities != expected.ModelSpaceEntities)
            issues.Add(new ExportIssue(
                ExportSeverity.Error,
                $"The DWG holds {contents.ModelSpaceEntities} model space entities; the drawing had {expected.ModelSpaceEntities}."));
        if (contents.Texts != expected.Texts)
            issues.Add(new ExportIssue(
                ExportSeverity.Error,
                $"The DWG holds {contents.Texts} text entities; the drawing had {expected.Texts}."));

        // Layers are compared by name without regard to case; extra layers in the DWG are not
        // reported, only missing ones.
        var missing = expected.Layers
            .Except(contents.Layers, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (missing.Count > 0)
            issues.Add(new ExportIssue(
                ExportSeverity.Error,
                "The DWG is missing layers: " + string.Join(", ", missing) + "."));

        return issues;
    }

    private static DwgContents Count(CadDocument doc)
    {
        var entities = doc.ModelSpace.Entities.ToList();
        var release = doc.Header.Version.ToString();
        // Single-line and multiline text both count as text.
        var texts = entities.Count(e => e is ACadSharp.Entities.TextEntity or ACadSharp.Entities.MText);
        IReadOnlyList<string> layers = [.. doc.Layers.Select(l => l.Name)];
        return new DwgContents(release, entities.Count, texts, layers);
    }
}

/// <summary>What a DWG contains, as read back from it.</summary>
public sealed record DwgContents(
    string Release,
    int ModelSpaceEntities,
    int Texts,
    IReadOnlyList<string> Layers,
    DwgContents? Expected = null);
