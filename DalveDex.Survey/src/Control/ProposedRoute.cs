using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// A candidate path through current ground control: the run of coordinates a new
/// route would pass between, in order.
///
/// <see cref="Description"/> names the route.
/// </summary>
public sealed record ProposedRoute(
    IReadOnlyList<Coordinate> Stations,
    string Description);
