namespace DalveDex.Desktop.Canvas;

public sealed partial class ControlOverlay
{
	/// <summary>True while a peg is being dragged, from BeginDrag until the gesture ends.</summary>
	public bool IsDragging => this.drag.HasValue;

	/// <summary>True while a leg, entry or exit point, or control station is being moved.</summary>
	public bool IsGesturing => this.gesture.HasValue;
}
