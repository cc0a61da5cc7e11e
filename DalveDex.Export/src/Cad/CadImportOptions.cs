using DalveDex.CAD;
using DalveDex.Geometry;
using DalveDex.Layout;

namespace DalveDex.Export.Cad;

/// <summary>Options for <see cref="CadImporter.Apply"/>.</summary>
/// <param name="Layers">The layers (CAD layer names) to import. Empty imports none.</param>
/// <param name="MetresPerUnit">Metres per drawing unit, applied when the file declares none.</param>
/// <param name="LayerPrefix">Prefix added to each new BRIDADEX layer's name. Can be empty.</param>
/// <param name="OffsetEasting">Added to every easting (metres), after <paramref name="Transform"/>.</param>
/// <param name="OffsetNorthing">Added to every northing (metres), after <paramref name="Transform"/>.</param>
/// <param name="Transform">Optional mapping from drawing coordinates (metres) to national grid ones, applied before
/// the two offsets.</param>
public sealed record CadImportOptions(
    IReadOnlySet<string> Layers,
    double MetresPerUnit = 1,
    string LayerPrefix = "CAD-",
    double OffsetEasting = 0,
    double OffsetNorthing = 0,
    Func<Coordinate, Coordinate>? Transform = null);

/// <summary>The outcome of <see cref="CadImporter.Apply"/>.</summary>
public sealed record CadImportSummary(
    int Entities,
    IReadOnlyList<string> LayersCreated,
    IReadOnlyList<CadEntity> Added);
