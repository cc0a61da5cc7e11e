using DalveDex.Geometry;

namespace DalveDex.Layout;

/// <summary>
/// A survey point that has already been positioned in a local plane, e.g. after an existing
/// drawing has been registered to a local system.
/// </summary>
/// <param name="Id">Station, alignment point or other identifier.</param>
/// <param name="Position">Position in the local metre system.</param>
public sealed record KeyPlanPoint(string Id, Coordinate Position);
