using DalveDex.Geometry;
using Math = System.Math;

namespace DalveDex.Export.Cad;

/// <summary>What a CAD file contains: its drawing information and every entity in real-world coordinates.</summary>
public sealed record CadFileContent(
    string Path,
    CadFileFormat Format,
    string Version,
    string UnitName,
    double? MetresPerUnit,
    IReadOnlyList<ImportedCadEntity> Entities,
    IReadOnlyDictionary<string, int> Skipped)
{
    /// <summary>Entities per layer, sorted by name.</summary>
    public IReadOnlyList<(string Layer, int Count)> Layers =>
        [.. Entities.GroupBy(e => e.Layer, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.Count()))
            .OrderBy(l => l.Item1, StringComparer.OrdinalIgnoreCase)];

    /// <summary>Rough map extent: the bounding box of every imported vertex.</summary>
    public BoundingBox? Extent =>
        Entities.Count == 0 ? null : BoundingBox.FromCoordinates(Entities.SelectMany(e => e.Vertices));
}
