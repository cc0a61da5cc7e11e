namespace DalveDex.Desktop.Canvas;

public sealed partial class CanvasWorkspace
{
	/// <summary>
	/// True while a Select-tool drag past the threshold is drawing a selection window rather than
	/// panning or moving the selection.
	/// </summary>
	private bool IsWindowSelecting() =>
		ActiveTool == SurveyTool.Select && !isPanning && !isMovingSelection && dragExceededThreshold
		&& dragOrigin is not null && dragCurrent is not null;
}
