using DalveDex.Survey.Control;

namespace DalveDex.Desktop.Canvas;

/// <summary>
/// A peg on the route: its leg (RouteLeg) and its index along that leg.
/// </summary>
public readonly record struct PegRef(RouteLeg Leg, int Index);
