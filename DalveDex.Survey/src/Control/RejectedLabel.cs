using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// A piece of annotation that was found but could not be built into a control, with the text of
/// the label and the reason it was set aside.
/// </summary>
public sealed record RejectedLabel(string Text, Coordinate Position, string Layer, string Reason);
