using DalveDex.Geometry;
using DalveDex.Survey.Control;
using netDxf;
using netDxf.Entities;

namespace DalveDex.Export.ControlDatabase;

/// <param name="Points">The point and block-insert entities, with their layer and entity type.</param>
/// <param name="Labels">The text entities, with their layer and entity type.</param>
/// <param name="Version">The DXF version the file declares.</param>
/// <param name="Units">The drawing's insertion units.</param>
public sealed record DxfControlSource(
    IReadOnlyList<SourcePoint> Points,
    IReadOnlyList<SourceLabel> Labels,
    string? Version,
    string? Units);

/// <summary>
/// Reads a DXF's point entities and text out for control-database import. The file is opened with shared read
/// access and loaded from the stream.
/// </summary>
public static class DxfControlExtractor
{
    /// <summary>Reads the drawing's points and text.</summary>
    /// <param name="path">The DXF's path.</param>
    /// <returns>The points and labels, with the file's declared version and units.</returns>
    /// <exception cref="FormatException">The file could not be read as a DXF.</exception>
    public static DxfControlSource Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        DxfDocument document;
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            document = netDxf.DxfDocument.Load(stream);
        }
        catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException))
        {
            throw new FormatException($"{Path.GetFileName(path)} could not be read as a DXF: {exception.Message}", exception);
        }
        // The load can return null without throwing, so null is reported as the same
        // FormatException.
        if (document is null)
            throw new FormatException($"{Path.GetFileName(path)} could not be read as a DXF.");

        List<SourcePoint> points = [];
        List<SourceLabel> labels = [];

        foreach (Point point in document.Entities.Points)
            points.Add(new SourcePoint(At(point.Position), point.Layer.Name, "POINT"));
        // Block inserts count as points at their insertion position; the block's contents are not
        // read.
        foreach (Insert block in document.Entities.Inserts)
            points.Add(new SourcePoint(At(block.Position), block.Layer.Name, "INSERT"));

        foreach (Text text in document.Entities.Texts)
            labels.Add(new SourceLabel(text.Value ?? string.Empty, At(text.Position), text.Layer.Name, "TEXT"));
        foreach (MText text in document.Entities.MTexts)
            labels.Add(new SourceLabel(text.PlainText() ?? string.Empty, At(text.Position), text.Layer.Name, "MTEXT"));

        return new DxfControlSource(points, labels, document.DrawingVariables.AcadVer.ToString(), document.DrawingVariables.InsUnits.ToString());
    }

    /// <summary>Reads a DXF and imports its control points through <see cref="ControlDatabaseImport"/>.</summary>
    /// <param name="path">The DXF's path.</param>
    /// <returns>The source data and the import result.</returns>
    public static (DxfControlSource Source, ControlDatabaseImportResult Result) Import(string path)
    {
        DxfControlSource source = Read(path);
        return (source, ControlDatabaseImport.Build(source.Points, source.Labels));
    }

    /// <summary>
    /// A zero Z is treated as 2D, so a point with a real elevation of exactly 0 loses its height.
    /// </summary>
    private static Coordinate At(Vector3 value) => value.Z != 0
        ? new Coordinate(value.X, value.Y, value.Z)
        : new Coordinate(value.X, value.Y);
}
