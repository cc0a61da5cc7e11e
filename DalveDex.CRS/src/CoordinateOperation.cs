using System.Text.Json;

namespace DalveDex.CRS;

/// <summary>
/// One step of a transformation plan produced by the CRS registry.
/// </summary>
public abstract class CoordinateOperation
{
    public abstract string Description { get; }
    /// <summary>
    /// Steps are applied in plan order, and each takes the output of the step before.
    /// </summary>
    public abstract CrsCoordinate Apply(CrsCoordinate c);
}
