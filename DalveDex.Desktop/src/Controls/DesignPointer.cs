using System.Windows;

namespace DalveDex.Desktop.Controls;

/// <summary>
/// The pointer as the design interaction layer consumes it: which of the pointer's events it is,
/// where the pointer is, and whether the shift key was held at the time.
/// </summary>
/// <remarks>
/// The key is captured with the event that used it, so one control's key is never attributed to
/// another's press.
/// </remarks>
/// <param name="Kind">What the user did.</param>
/// <param name="At">
/// Device-independent pixels from the map's top-left corner, where the pointer is.
/// </param>
/// <param name="Additive">Whether Shift is held when the pointer reports.</param>
public readonly record struct DesignPointer(DesignPointerKind Kind, Point At, bool Additive);
