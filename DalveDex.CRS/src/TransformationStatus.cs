namespace DalveDex.CRS;

/// <summary>
/// Whether a datum transformation can currently be applied by the engine.
/// </summary>
public enum TransformationStatus
{
    /// <summary>
    /// The transformation has a parameter set the engine can apply.
    /// </summary>
    Available,

    /// <summary>
    /// The transformation is on record but has no parameter set recognised by the engine,
    /// so it cannot currently be applied as a datum shift.
    /// </summary>
    Unavailable
}
