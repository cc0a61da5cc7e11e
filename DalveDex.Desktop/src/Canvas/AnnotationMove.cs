using DalveDex.Layout;

namespace DalveDex.Desktop.Canvas;

/// <summary>
/// One dragged annotation - either a moment while the pointer is still down
/// or the final drop.
/// </summary>
public sealed record AnnotationMove(
    string Key, KeyPlanAnnotation Original, double DeltaX, double DeltaY, bool Final);
