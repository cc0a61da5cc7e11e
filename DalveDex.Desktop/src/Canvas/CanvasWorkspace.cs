using System.Globalization;
using DalveDex.Desktop.Canvas.Basemap;
using DalveDex.Core.Commands;
using DalveDex.CAD;
using DalveDex.CAD.Commands;
using DalveDex.Export;
using DalveDex.Geometry;
using DalveDex.Rendering;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Desktop.Canvas;


/// <summary>
/// Tool behaviour for a survey canvas: pan, zoom, select, identify and create the
/// drawing primitives (point, line, boundary), with snapping, a crosshair cursor and
/// live measurement output. Points are written in world coordinates so the camera can
/// move freely; everything is undoable.
/// </summary>
public sealed partial class CanvasWorkspace
{
	private  const double WheelZoomStep = 1.15;
	private  const double ButtonZoomStep = 1.40;
	private  const double DragThresholdPixels = 3.0;

	private ScreenPoint? cursor;
	private Coordinate? dragAnchorWorld;
	private bool isMovingSelection;
	private ScreenPoint? dragOrigin;
	private ScreenPoint? dragCurrent;
	private bool isPanning;
	private bool dragExceededThreshold;
	private SurveyTool activeTool;
	private bool isDraggingPeg;
	private ControlOverlay? overlay;
	private bool fitWhenSized;

	private readonly HashSet<Guid> selection = [];
	private readonly List<Coordinate> pending = [];

	public GoogleBasemapLayer BasemapLayer { get; } = new GoogleBasemapLayer(null, null, null);

	public DatabaseControlLayer DatabaseLayer { get; } = new DatabaseControlLayer();

	public CanvasWorkspace(CadDrawing drawing)
	{
		Drawing = drawing ?? throw new ArgumentNullException(nameof(drawing));
		BasemapLayer.RedrawRequired += (_, _) => RequestRedraw();
	}

	/// <summary>The project's CRS name, or null when unknown.</summary>
	public string? ProjectCrs { get; set; }

	/// <summary>The camera mapping world to screen.</summary>
	public Camera Camera { get; } = new();

	/// <summary>Undo/redo over canvas edits.</summary>
	public CommandHistory History { get; } = new(CommandHistory.DefaultCapacity);

	/// <summary>Whether to draw the grid.</summary>
	public bool ShowGrid { get; set; } = true;

	/// <summary>Whether to draw the crosshair cursor.</summary>
	public bool ShowCrosshair { get; set; } = true;

	/// <summary>Whether to draw point descriptions.</summary>
	public bool ShowPointLabels { get; set; } = true;

	/// <summary>Whether object snap is enabled (the Alt key suspends it).</summary>
	public bool SnapEnabled { get; set; } = true;

	/// <summary>The prefix new points are numbered under (the user's default point prefix).</summary>
	public string PointPrefix { get; set; } = "P";

	/// <summary>Raised when the canvas needs repainting.</summary>
	public event EventHandler? RedrawRequired;

	/// <summary>Raised when the selection changes.</summary>
	public event EventHandler? SelectionChanged;

	/// <summary>Raised when the cursor moves, with its world position (null when it leaves).</summary>
	public event EventHandler<Coordinate?>? CursorMoved;

	/// <summary>Raised with a measurement breakdown as it changes.</summary>
	public event EventHandler<PropertyGroup?>? MeasurementChanged;

	/// <summary>Raised when the active tool changes.</summary>
	public event EventHandler? ActiveToolChanged;

	/// <summary>Raised when a control-point tool click needs a point created.</summary>
	public event EventHandler<Coordinate>? ControlPointRequested;

	/// <summary>The overlay the peg/leg gestures act on (assigned by the host).</summary>
	public ControlOverlay? Overlay
	{
		get => overlay;
		set
		{
			if (overlay is not null)
				overlay.Changed -= OnOverlayChanged;
			overlay = value;
			if (value is not null)
				value.Changed += OnOverlayChanged;
			RequestRedraw();
		}
	}

	private void OnOverlayChanged(object? sender, EventArgs e) => RequestRedraw();

	/// <summary>
	/// Raised on a right-click that lands on overlay geometry, with the hit and the
	/// world point.
	/// </summary>
	public event EventHandler<(OverlayHit? Hit, Coordinate World)>? OverlayContextRequested;

	/// <summary>
	/// Intercepts a canvas press before the built-in behaviour runs, returning true
	/// when the host handled it.
	/// </summary>
	public Func<ScreenPoint, CanvasButton, CanvasModifiers, bool>? PressOverride { get; set; }

	/// <summary>
	/// Raised when a click lands on a control point in the opened database layer, with
	/// its content.
	/// </summary>
	public event EventHandler<IndexedControl>? DatabaseControlClicked;

	/// <summary>The opened drawing.</summary>
	public CadDrawing Drawing { get; }

	/// <summary>Measurement helper.</summary>
	public PropertyReadout? Readout { get; init; }

	/// <summary>Ids of the selected entities.</summary>
	public IReadOnlySet<Guid> Selection => selection;

	/// <summary>Id of the entity under the cursor, if any.</summary>
	public Guid? Hovered { get; private set; }

	/// <summary>The snapped target for the next vertex, when one applies.</summary>
	public Coordinate? SnapTarget { get; private set; }

	/// <summary>The click tool currently in effect.</summary>
	public SurveyTool ActiveTool
	{
		get => activeTool;
		set
		{
			if (activeTool == value)
				return;
			activeTool = value;
			CancelPending();
			ActiveToolChanged?.Invoke(this, EventArgs.Empty);
			RequestRedraw();
		}
	}

	/// <summary>The selected entities, in drawing order.</summary>
	public IReadOnlyList<CadEntity> SelectedEntities()
	{
		var entities = new List<CadEntity>();
		entities.AddRange(Drawing.Entities.Where(entity => selection.Contains(entity.Id)));
		return entities.AsReadOnly();
	}

	/// <summary>Collects the current view state into options for the scene renderer.</summary>
	public SceneRenderOptions BuildRenderOptions(bool skipBackgroundClear = false)
	{
		var rubberBand = RubberBand(out var rubberBandLabel);
		var closesArea = ActiveTool is SurveyTool.MeasureArea or SurveyTool.CreateBoundary;
		return new SceneRenderOptions
		{
			ShowGrid = ShowGrid,
			ShowCrosshair = ShowCrosshair && !isPanning,
			ShowPointLabels = ShowPointLabels,
			ShowScaleBar = true,
			Cursor = cursor,
			SnapTarget = SnapTarget,
			Selection = selection,
			Hovered = Hovered,
			PendingGeometry = pending,
			RubberBandTarget = rubberBand,
			RubberBandLabel = rubberBandLabel,
			PendingGeometryIsClosed = (closesArea && pending.Count >= 3)
				|| (Plot is { IsClosed: true } && pending.Count >= 3),
			SelectionRectangle = IsWindowSelecting()
				? (dragOrigin!.Value, dragCurrent!.Value)
				: null,
			SkipBackgroundClear = skipBackgroundClear,
		};
	}

	/// <summary>Applies a new viewport size, fitting the drawing if a fit was waiting for one.</summary>
	public void Resize(ScreenSize size)
	{
		Camera.Viewport = size;
		if (fitWhenSized && size.IsUsable)
		{
			fitWhenSized = false;
			ZoomExtent();
		}
		RequestRedraw();
	}

	/// <summary>Tracks the pointer: pans, drags pegs or the selection, or updates snap and hover.</summary>
	public void PointerMoved(ScreenPoint position, CanvasModifiers modifiers)
	{
		// When no cursor was known yet, previous equals position, so the first move after entering
		// pans by zero rather than jumping.
		var previous = cursor ?? position;
		cursor = position;

		// Panning takes priority over every other drag; the camera shifts by the pixel delta since
		// the last move, so the world point under the pointer stays put.
		if (isPanning && dragOrigin is not null)
		{
			Camera.PanByPixels(position.X - previous.X, position.Y - previous.Y);
			CursorMoved?.Invoke(this, Camera.ToWorld(position));
			RequestRedraw();
			return;
		}

		// A peg drag bypasses snap and hover entirely; the overlay raises its own Changed event,
		// which triggers the redraw through OnOverlayChanged.
		if (isDraggingPeg && overlay is { } draggedOverlay)
		{
			draggedOverlay.DragTo(Camera.ToWorld(position), Camera);
			CursorMoved?.Invoke(this, Camera.ToWorld(position));
			return;
		}

		if (dragOrigin is { } origin)
		{
			dragCurrent = position;
			// A press only counts as a drag once it moves more than 3 pixels on either axis, so
			// small jitter during a click still reaches HandleClick on release.
			if (Math.Abs(position.X - origin.X) > DragThresholdPixels || Math.Abs(position.Y - origin.Y) > DragThresholdPixels)
				dragExceededThreshold = true;
			// Moving the selection starts only after the threshold, so a plain click on a selected
			// entity never nudges it.
			if (isMovingSelection && dragExceededThreshold)
			{
				DragSelection(position, modifiers);
				return;
			}
		}

		UpdateSnap(position, modifiers);
		UpdateHover(position);
		CursorMoved?.Invoke(this, SnapTarget ?? Camera.ToWorld(position));
		RequestRedraw();
	}

	/// <summary>Clears the cursor, snap and hover when the pointer leaves the canvas.</summary>
	public void PointerLeft()
	{
		cursor = null;
		SnapTarget = null;
		Hovered = null;
		CursorMoved?.Invoke(this, null);
		RequestRedraw();
	}

	/// <summary>Starts a press gesture: plot click, pan, overlay hit, context menu or a drag.</summary>
	public void PointerPressed(ScreenPoint position, CanvasButton button, CanvasModifiers modifiers)
	{
		cursor = position;
		// A left click while a plot with at least one point is open becomes a plot vertex and
		// skips every other tool; with no points yet ClickPlot returns null and the press falls
		// through.
		if (IsPlotting && button == CanvasButton.Left && ClickPlot(position) is not null)
			return;

		// The host hook is consulted only under the Select tool, and only after plot clicks have
		// had their chance.
		if (PressOverride is { } pressOverride && ActiveTool == SurveyTool.Select && pressOverride(position, button, modifiers))
		{
			RequestRedraw();
			return;
		}

		if (button == CanvasButton.Middle || (button == CanvasButton.Left && ActiveTool == SurveyTool.Pan))
		{
			isPanning = true;
			dragOrigin = position;
			return;
		}

		// A right-click on visible overlay geometry selects that peg or leg before raising the
		// context request, so the menu acts on what was clicked.
		if (button == CanvasButton.Right && overlay is { IsVisible: true } contextOverlay && ActiveTool == SurveyTool.Select)
		{
			var contextHit = contextOverlay.HitTestAny(Camera, position);
			if (contextHit is { Kind: OverlayHitKind.Peg } pegHit)
				contextOverlay.Select(pegHit.Peg);
			else if (contextHit is { Kind: OverlayHitKind.Leg } legHit)
				contextOverlay.SelectLeg((legHit.Half, legHit.Index));
			if (contextHit is not null)
			{
				OverlayContextRequested?.Invoke(this, (contextHit, Camera.ToWorld(position)));
				return;
			}
		}

		// Right-click finishes pending vertices first; only with nothing pending does it clear the
		// selection.
		if (button == CanvasButton.Right)
		{
			if (pending.Count > 0)
			{
				CommitPending();
				return;
			}
			if (selection.Count > 0)
				ClearSelection();
			return;
		}

		if (button != CanvasButton.Left)
			return;

		if (ActiveTool == SurveyTool.Select && overlay is { IsVisible: true } pressOverlay
			&& pressOverlay.HitTestAny(Camera, position) is { } pressHit)
		{
			// When BeginDrag refuses, a peg hit still selects the peg, and the press ends without
			// starting a window or move drag.
			isDraggingPeg = pressOverlay.BeginDrag(pressHit, Camera.ToWorld(position));
			if (!isDraggingPeg && pressHit.Peg is { } peg)
				pressOverlay.Select(peg);
			return;
		}

		if (ActiveTool == SurveyTool.Select && DatabaseLayer.HitTest(Camera, position) is { } control)
		{
			DatabaseControlClicked?.Invoke(this, control);
			return;
		}

		// From here on the press may become a click, window selection or move, so the overlay
		// selection is dropped.
		overlay?.Select(null);
		dragOrigin = position;
		dragCurrent = position;
		dragExceededThreshold = false;
		// The anchor uses the snap target from the previous move, taken before UpdateSnap
		// refreshes it, so a move starts from the snapped point the user saw.
		dragAnchorWorld = SnapTarget ?? Camera.ToWorld(position);
		UpdateSnap(position, modifiers);
		// Dragging moves the selection only when the press lands on an already selected entity
		// with no Shift or Control held; otherwise a drag is a window selection.
		isMovingSelection = ActiveTool == SurveyTool.Select
			&& (modifiers & (CanvasModifiers.Shift | CanvasModifiers.Control)) == 0
			&& selection.Count > 0
			&& PickService.Pick(Drawing, Camera, position, PickService.DefaultTolerancePixels) is { } picked
			&& selection.Contains(picked.Id);
	}

	/// <summary>Ends a press gesture as a pan, peg drag, selection move, window selection or click.</summary>
	public void PointerReleased(ScreenPoint position, CanvasButton button, CanvasModifiers modifiers)
	{
		if (isPanning)
		{
			isPanning = false;
			dragOrigin = null;
			dragCurrent = null;
			RequestRedraw();
			return;
		}

		if (isDraggingPeg)
		{
			isDraggingPeg = false;
			overlay?.EndGesture(History);
			RequestRedraw();
			return;
		}

		if (button != CanvasButton.Left || dragOrigin is not { } origin)
			return;

		// Drag state is captured and then reset before branching, so every exit path leaves the
		// workspace ready for the next press.
		var dragged = dragExceededThreshold;
		var wasMovingSelection = isMovingSelection;
		dragOrigin = null;
		dragCurrent = null;
		dragExceededThreshold = false;
		isMovingSelection = false;
		dragAnchorWorld = null;

		// Each drag step already went into History as its own move command, so release only
		// repaints.
		if (wasMovingSelection && dragged)
		{
			RequestRedraw();
			return;
		}
		if (ActiveTool == SurveyTool.Select && dragged)
		{
			ApplyWindowSelection(origin, position, modifiers);
			return;
		}
		// Drags under tools other than Select do nothing, so a sloppy click never adds a vertex.
		if (dragged)
		{
			RequestRedraw();
			return;
		}
		HandleClick(position, modifiers);
	}

	/// <summary>Zooms about the pointer for a wheel step.</summary>
	public void Wheel(ScreenPoint position, double delta)
	{
		if (delta == 0)
			return;
		// Wheel steps are symmetric: one notch in then one out returns to the same scale, 1.15 ×
		// (1 / 1.15) = 1.
		Camera.ZoomAbout(delta > 0 ? WheelZoomStep : 1.0 / WheelZoomStep, position);
		CursorMoved?.Invoke(this, Camera.ToWorld(position));
		RequestRedraw();
	}

	public void ZoomIn()
	{
		Camera.Zoom(ButtonZoomStep);
		RequestRedraw();
	}

	public void ZoomOut()
	{
		Camera.Zoom(1.0 / ButtonZoomStep);
		RequestRedraw();
	}

	/// <summary>Fits the visible drawing, or defers the fit until the viewport has a usable size.</summary>
	public void ZoomExtent()
	{
		if (Drawing.VisibleExtent() is not { } extent)
			return;
		// Before the view has a usable size the fit is deferred; Resize performs it once a usable
		// size arrives.
		if (!Camera.Viewport.IsUsable)
		{
			fitWhenSized = true;
			return;
		}
		Camera.ZoomTo(extent, 0.1);
		RequestRedraw();
	}

	/// <summary>Fits the selected entities.</summary>
	public void ZoomSelection()
	{
		var selected = SelectedEntities();
		if (selected.Count == 0)
			return;
		// Bounds are unioned across all selected entities, starting from the first, so the list
		// must be non-empty here.
		var bounds = selected[0].Bounds;
		for (var i = 1; i < selected.Count; i++)
			bounds = bounds.Union(selected[i].Bounds);
		Camera.ZoomTo(bounds, 0.2);
		RequestRedraw();
	}

	public void ClearSelection()
	{
		if (selection.Count == 0)
			return;
		selection.Clear();
		SelectionChanged?.Invoke(this, EventArgs.Empty);
		RequestRedraw();
	}

	/// <summary>Selects every entity on a pickable layer.</summary>
	public void SelectAll()
	{
		selection.Clear();
		foreach (var entity in Drawing.Entities)
		{
			if (Drawing.Layer(entity.LayerName).CanPick)
				selection.Add(entity.Id);
		}
		SelectionChanged?.Invoke(this, EventArgs.Empty);
		RequestRedraw();
	}

	public void DeleteSelection()
	{
		var selected = SelectedEntities();
		if (selected.Count == 0)
			return;
		// Removal goes through History so Undo restores the entities; the selection is cleared
		// afterwards because the ids no longer exist.
		History.Execute(new RemoveEntitiesCommand(Drawing, selected, null));
		ClearSelection();
		RequestRedraw();
	}

	/// <summary>Undoes the last edit, returning its description or null when there was none.</summary>
	public string? Undo()
	{
		var description = History.Undo();
		if (description is not null)
		{
			// Undo or redo may remove selected entities, so the selection is dropped rather than
			// left pointing at missing ids.
			ClearSelection();
			RequestRedraw();
		}
		return description;
	}

	/// <summary>Redoes the last undone edit, returning its description or null when there was none.</summary>
	public string? Redo()
	{
		var description = History.Redo();
		if (description is not null)
		{
			ClearSelection();
			RequestRedraw();
		}
		return description;
	}

	/// <summary>The plot session in progress, or null when not plotting.</summary>
	public PlotSession? Plot { get; private set; }

	/// <summary>Whether a plot is in progress.</summary>
	public bool IsPlotting => Plot is not null;

	/// <summary>Raised when the plot state changes (for prompt and status panels).</summary>
	public event EventHandler? PlotChanged;

	/// <summary>
	/// The rubber-band target from the last plot point to the cursor, with a distance
	/// and bearing label; null when no open plot with points is in progress.
	/// </summary>
	private Coordinate? RubberBand(out string? label)
	{
		label = null;
		if (Plot is not { Points.Count: > 0 } session || cursor is not { } screen || session.IsClosed)
			return null;

		var target = SnapTarget ?? Camera.ToWorld(screen);
		var previous = session.Points[^1];
		var deltaE = target.Easting - previous.Easting;
		var deltaN = target.Northing - previous.Northing;
		var distance = Math.Sqrt((deltaE * deltaE) + (deltaN * deltaN));
		// Atan2 takes easting first, giving a survey bearing clockwise from north: a target 10 m
		// east gives 90 deg, one 10 m west gives -90 which wraps to 270.
		var bearing = Math.Atan2(deltaE, deltaN) * 180.0 / Math.PI;
		if (bearing < 0)
			bearing += 360;
		label = distance.ToString("F2", CultureInfo.InvariantCulture) + " m  " +
				bearing.ToString("F2", CultureInfo.InvariantCulture) + " deg";
		return target;
	}

	/// <summary>Starts a plot: clicks now feed it as vertices.</summary>
	public void BeginPlot()
	{
		pending.Clear();
		Plot = new PlotSession();
		PlotChanged?.Invoke(this, EventArgs.Empty);
		RequestRedraw();
	}

	/// <summary>
	/// Previews a partly typed plot entry: the pending geometry gains the vertex it
	/// would add, and the returned text gives its distance and bearing (empty when the
	/// entry does not parse or no plot is in progress).
	/// </summary>
	public string PreviewPlot(string partial)
	{
		// Previews need a previous point to measure from, so the first point of a plot must be
		// submitted or clicked.
		if (Plot is not { Points.Count: > 0 } session)
			return string.Empty;

		var points = session.Points.ToList();
		var readout = string.Empty;
		if (PlotSession.TryParseLeg(partial, out var distance, out var bearing))
		{
			points.Add(PlotSession.Advance(points[^1], distance, bearing));
			readout = string.Create(CultureInfo.InvariantCulture, $"{distance:F3} m at {bearing.Degrees:F4} deg");
		}
		else if (!partial.TrimStart().StartsWith('@')
			&& PlotSession.TryParsePoint(partial, out var typed)
			&& !typed.IsCoincidentWith(points[^1], 1e-06))
		{
			var deltaE = typed.Easting - points[^1].Easting;
			var deltaN = typed.Northing - points[^1].Northing;
			points.Add(typed);
			var length = Math.Sqrt((deltaE * deltaE) + (deltaN * deltaN));
			// Adding 360 before the modulo keeps the azimuth in 0 to 360: -45 becomes 315.
			var azimuth = ((Math.Atan2(deltaE, deltaN) * 180.0 / Math.PI) + 360.0) % 360.0;
			readout = string.Create(CultureInfo.InvariantCulture, $"{length:F3} m at {azimuth:F4} deg");
		}

		// Pending is rebuilt from the session points each time, so a preview never accumulates
		// stale vertices.
		pending.Clear();
		pending.AddRange(points);
		RequestRedraw();
		return readout;
	}

	/// <summary>
	/// Submits a line to the plot.
	/// </summary>
	public PlotResponse SubmitPlot(string line)
	{
		var session = Plot;
		if (session is null)
			return new PlotResponse(PlotOutcome.Cancelled, "No plotting in progress.");
		var response = session.Submit(line);
		switch (response.Outcome)
		{
			case PlotOutcome.Finished:
				CommitPlot(session);
				break;
			case PlotOutcome.Cancelled:
				EndPlot();
				break;
			default:
				pending.Clear();
				pending.AddRange(session.Points);
				// The first accepted point is centred only if needed; later points zoom out to the
				// whole plot when the newest point nears the edge.
				if (response.Outcome == PlotOutcome.Continue && session.Points.Count == 1)
					Camera.EnsureVisible(session.Points[0], 0.15, 30, 3000, 200);
				else if (response.Outcome == PlotOutcome.Continue && session.Points.Count > 1)
					KeepPlotVisible(session);
				RequestRedraw();
				PlotChanged?.Invoke(this, EventArgs.Empty);
				break;
		}
		return response;
	}

	/// <summary>
	/// Keeps a manual plot visible: when the last point falls within the outer margin
	/// of the viewport, zooms to the whole plot.
	/// </summary>
	private void KeepPlotVisible(PlotSession session)
	{
		if (!Camera.Viewport.IsUsable)
			return;
		var last = Camera.ToScreen(session.Points[^1]);
		var marginX = Camera.Viewport.Width * 0.08;
		var marginY = Camera.Viewport.Height * 0.08;
		const double marginFraction = 0.15;
		// The margin is 8% of each viewport dimension; on an 800 × 600 view the last point must
		// stay within x 64–736 and y 48–552, or the whole plot is refitted.
		if (last.X >= marginX && last.X <= Camera.Viewport.Width - marginX &&
			last.Y >= marginY && last.Y <= Camera.Viewport.Height - marginY)
			return;
		Camera.ZoomTo(BoundingBox.FromCoordinates(session.Points), marginFraction);
	}

	/// <summary>Uses a canvas click as a plot point; null when no plot with points is in progress.</summary>
	public PlotResponse? ClickPlot(ScreenPoint screen)
	{
		if (Plot is not { Points.Count: > 0 } session)
			return null;
		var response = session.AddPoint(SnapTarget ?? Camera.ToWorld(screen));
		pending.Clear();
		pending.AddRange(session.Points);
		RequestRedraw();
		PlotChanged?.Invoke(this, EventArgs.Empty);
		return response;
	}

	/// <summary>Ends the plot without producing anything.</summary>
	public void CancelPlot()
	{
		if (Plot is not null)
		{
			Plot.Cancel();
			EndPlot();
		}
	}

	/// <summary>
	/// Draws the finished plot: a closed traverse as a polygon, an open line as a
	/// polyline. An unclosed two-point traverse comes out as a polyline.
	/// </summary>
	private void CommitPlot(PlotSession session)
	{
		var points = session.Points;
		// Corners that coincide with the first point do not count toward a polygon.
		var distinct = points.Where((p, i) => i == 0 || !p.IsCoincidentWith(points[0], 1e-06)).Count();
		CadEntity? entity = session.IsClosed && distinct >= 3
			? new CadPolygon("BOUNDARY", points)
			: points.Count >= 2
				? new CadPolyline("ANNOTATIONS", points)
				: null;
		if (entity is not null)
		{
			History.Execute(new AddEntitiesCommand(Drawing, new[] { entity }, session.IsClosed ? "Plot boundary" : "Plot line"));
			ZoomExtent();
		}

		EndPlot();
	}

	private void EndPlot()
	{
		Plot = null;
		pending.Clear();
		PlotChanged?.Invoke(this, EventArgs.Empty);
		RequestRedraw();
	}

	/// <summary>Drops in-progress vertices and any measurement for them.</summary>
	public void CancelPending()
	{
		if (pending.Count == 0)
			return;
		pending.Clear();
		MeasurementChanged?.Invoke(this, null);
		RequestRedraw();
	}

	/// <summary>Raises the redraw request event.</summary>
	public void RequestRedraw() => RedrawRequired?.Invoke(this, EventArgs.Empty);

	private void HandleClick(ScreenPoint position, CanvasModifiers modifiers)
	{
		var world = SnapTarget ?? Camera.ToWorld(position);
		switch (ActiveTool)
		{
			case SurveyTool.Select:
			case SurveyTool.Identify:
				ApplyPick(position, modifiers);
				break;

			case SurveyTool.MeasureDistance:
				// A third click starts a new distance measurement; the readout is published only
				// when exactly two points exist.
				if (pending.Count >= 2)
					pending.Clear();
				pending.Add(world);
				if (pending.Count == 2)
					PublishMeasurement();
				RequestRedraw();
				break;

			case SurveyTool.MeasureArea:
				pending.Add(world);
				PublishMeasurement();
				RequestRedraw();
				break;

			case SurveyTool.CreateControl:
				ControlPointRequested?.Invoke(this, world);
				break;

			case SurveyTool.CreatePoint:
				History.Execute(new AddEntitiesCommand(
					Drawing,
					new[] { new CadPoint("POINTS", world, NextPointId()) },
					"Create point"));
				RequestRedraw();
				break;

			case SurveyTool.CreateLine:
			case SurveyTool.CreateBoundary:
				pending.Add(world);
				RequestRedraw();
				break;
		}
	}

	private void DragSelection(ScreenPoint position, CanvasModifiers modifiers)
	{
		if (dragAnchorWorld is not { } anchor)
			return;
		UpdateSnap(position, modifiers);
		var current = SnapTarget ?? Camera.ToWorld(position);
		// Each move step executes a command for the increment since the last anchor, then advances
		// the anchor, so the steps add up to the total drag.
		var deltaEasting = current.Easting - anchor.Easting;
		var deltaNorthing = current.Northing - anchor.Northing;
		// A zero delta is skipped so snapping onto the same target records no empty undo step.
		if (deltaEasting == 0 && deltaNorthing == 0)
			return;
		History.Execute(new MoveEntitiesCommand(Drawing, SelectedEntities(), deltaEasting, deltaNorthing));
		dragAnchorWorld = current;
		CursorMoved?.Invoke(this, current);
		RequestRedraw();
	}

	private void ApplyPick(ScreenPoint position, CanvasModifiers modifiers)
	{
		var entity = PickService.Pick(Drawing, Camera, position, PickService.DefaultTolerancePixels);
		if (entity is null)
		{
			if ((modifiers & (CanvasModifiers.Shift | CanvasModifiers.Control)) == 0)
				ClearSelection();
			return;
		}

		// Control toggles one entity, Shift adds it, and a plain click replaces the selection.
		if ((modifiers & CanvasModifiers.Control) != 0)
		{
			if (!selection.Remove(entity.Id))
				selection.Add(entity.Id);
		}
		else if ((modifiers & CanvasModifiers.Shift) != 0)
		{
			selection.Add(entity.Id);
		}
		else
		{
			selection.Clear();
			selection.Add(entity.Id);
		}

		SelectionChanged?.Invoke(this, EventArgs.Empty);
		RequestRedraw();
	}

	private void ApplyWindowSelection(ScreenPoint origin, ScreenPoint end, CanvasModifiers modifiers)
	{
		// Without Shift or Control a window replaces the selection; with either it adds and never
		// removes.
		if ((modifiers & (CanvasModifiers.Shift | CanvasModifiers.Control)) == 0)
			selection.Clear();
		foreach (var entity in PickService.PickWindow(Drawing, Camera, origin, end))
			selection.Add(entity.Id);
		SelectionChanged?.Invoke(this, EventArgs.Empty);
		RequestRedraw();
	}

	private void CommitPending()
	{
		switch (ActiveTool)
		{
			case SurveyTool.CreateLine when pending.Count >= 2:
				History.Execute(new AddEntitiesCommand(
					Drawing,
					new[] { new CadPolyline("ANNOTATIONS", pending) },
					"Create line"));
				break;
			case SurveyTool.CreateBoundary when pending.Count >= 3:
				History.Execute(new AddEntitiesCommand(
					Drawing,
					new[] { new CadPolygon("BOUNDARY", pending) },
					"Create boundary"));
				break;
		}

		// Pending is cleared even when too few vertices existed to create anything, so right-click
		// always abandons an unfinished shape.
		pending.Clear();
		MeasurementChanged?.Invoke(this, null);
		RequestRedraw();
	}

	private void PublishMeasurement()
	{
		if (Readout is null)
			return;
		PropertyGroup? measurement = ActiveTool switch
		{
			SurveyTool.MeasureDistance when pending.Count >= 2 => Readout.MeasureDistance(pending[0], pending[1]),
			SurveyTool.MeasureArea => Readout.MeasureArea(pending),
			_ => null,
		};
		MeasurementChanged?.Invoke(this, measurement);
	}

	private void UpdateSnap(ScreenPoint position, CanvasModifiers modifiers)
	{
		// Holding Alt suspends snapping for this move only; SnapEnabled itself is left unchanged.
		var snapActive = SnapEnabled && (modifiers & CanvasModifiers.Alt) == 0;
		SnapTarget = snapActive ? PickService.Snap(Drawing, Camera, position, 10.0) : null;
	}

	private void UpdateHover(ScreenPoint position)
	{
		var previous = Hovered;
		Hovered = ActiveTool is SurveyTool.Select or SurveyTool.Identify
			? PickService.Pick(Drawing, Camera, position, PickService.DefaultTolerancePixels)?.Id
			: null;
		// Hover changes always repaint here; PointerMoved repaints too, but this also covers a
		// hover change with no other update.
		if (previous != Hovered)
			RequestRedraw();
	}

	private string NextPointId()
	{
		var highest = 0;
		foreach (var entity in Drawing.Entities)
		{
			// Only ids of the form prefix followed by an integer count; with P3 and P10 present the
			// next id is P11, and other ids like "CP1" or "P2a" are ignored.
			if (entity is not CadPoint { PointId: { } id })
				continue;
			if (id.StartsWith(PointPrefix, StringComparison.Ordinal) && int.TryParse(id.AsSpan(PointPrefix.Length), out var number))
				highest = Math.Max(highest, number);
		}
		return $"{PointPrefix}{highest + 1}";
	}
}
