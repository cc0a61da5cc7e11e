using DalveDex.Geometry;

namespace DalveDex.Export.Cad;

/// <summary>One drawing entity read from CAD, in model space and survey coordinates.</summary>
/// <param name="Layer">The entity's layer.</param>
/// <param name="Kind">What it is.</param>
/// <param name="Vertices">Its coordinates: the ring, the polyline, or the label's anchor.</param>
/// <param name="Text">The label's contents; empty for anything that is not text.</param>
/// <param name="RotationRadians">The label's rotation in radians; 0 otherwise.</param>
/// <param name="Source">Which entity type it came from, for diagnostics.</param>
public sealed record ImportedCadEntity(
    string Layer,
    ImportedCadKind Kind,
    IReadOnlyList<Coordinate> Vertices,
    string Text,
    double RotationRadians,
    string Source);
