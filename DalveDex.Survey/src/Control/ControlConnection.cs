using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// One drawable connection through the control network.
/// </summary>
/// <remarks>
/// A control <i>link</i> joins two control stations and a control <i>tie</i> joins one control
/// station to one observed survey point. Both are drawn as a straight segment together with the
/// distance and bearing from the first point to the second, so the tie to an observed point is
/// also a usable pair of values for locating that point during the adjustment.
/// </remarks>
/// <param name="FromId">The identifier of the drawn connection's first endpoint.</param>
/// <param name="ToId">The identifier of the drawn connection's second endpoint.</param>
/// <param name="From">The position of the first endpoint.</param>
/// <param name="To">The position of the second endpoint.</param>
/// <param name="Bearing">The bearing from the first endpoint to the second.</param>
/// <param name="Distance">The distance between the two endpoints.</param>
public sealed record ControlConnection(
    string? FromId,
    string? ToId,
    Coordinate From,
    Coordinate To,
    Bearing Bearing,
    Distance Distance);
