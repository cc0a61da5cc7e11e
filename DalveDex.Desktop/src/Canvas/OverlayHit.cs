using DalveDex.Survey.Control;

namespace DalveDex.Desktop.Canvas;

/// <summary>What a pick against the control overlays resolved to.</summary>
public readonly record struct OverlayHit(
    OverlayHitKind Kind, RouteLeg Half, int Index)
{
    /// <summary>The peg a control hit points at, or <c>null</c> for others.</summary>
    public PegRef? Peg => Kind is OverlayHitKind.Peg
        ? new PegRef(Half, Index)
        : null;

    /// <summary>An optional key carried by the hit.</summary>
    public string? Key { get; init; }

    /// <summary>An optional station id carried by the hit.</summary>
    public string? StationId { get; init; }
}
