using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// A named peg and its position.
/// </summary>
public sealed record RoutePeg(string Name, Coordinate Position);
