using DalveDex.Geometry;

namespace DalveDex.CAD.Estate;

/// <summary>How plots are laid out against an access road.</summary>
public enum RoadLayoutMode
{
    /// <summary>
    /// The names give the only meaning shown here; how each mode, strategy, policy and road kind is
    /// applied is not stated in this file.
    /// </summary>
    Automatic,
    Manual,
    FollowExisting,
}
/// <summary>Optimization objective for an estate layout.</summary>
public enum EstateStrategy
{
    MaximumPlotCount,
    MinimumWastedLand,
    MaximumRegularity,
    Balanced,
}
/// <summary>How surplus usable land is treated.</summary>
public enum RemainderPolicy
{
    OpenSpace,
    Optimize,
    Distribute,
}
/// <summary>Kind of a designed road/access.</summary>
public enum EstateRoadKind
{
    ExistingExternal,
    ProposedAccess,
    Internal,
}
