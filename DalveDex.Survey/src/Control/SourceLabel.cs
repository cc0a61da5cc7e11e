using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// One piece of annotation read from a drawing: the text of a single entity with the point it
/// sits at.
/// </summary>
public sealed record SourceLabel(string Text, Coordinate Position, string Layer, string EntityType);
