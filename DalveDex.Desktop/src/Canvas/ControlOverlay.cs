/*
 * Turns the stored control-survey settings into an editable traverse route and draws it over the
 * map, so the user can pick and drag pegs, legs, control stations, entry and exit points and
 * printed annotations. The settings are the source of truth: Load and Apply store them, and
 * Rebuild derives the route and key-plan content from them through FromSettings. A gesture
 * snapshots the route and settings when it begins, previews each move against that snapshot, and
 * on release converts the result back through ToSettings into a RouteEditCommand whose Execute and
 * Undo re-apply whole settings. Picking runs from HitTestAny to BeginDrag, then DragTo, then
 * EndGesture. Draw renders the key-plan scene as printed when one is available, and otherwise
 * draws its own view, using Placer to keep labels out of each other's way; Changed asks the host
 * to redraw after each state change.
 */
using System.Globalization;
using DalveDex.Core.Commands;
using DalveDex.Core.Diagnostics;
using DalveDex.Core.Styling;
using DalveDex.Data.Project;
using DalveDex.Desktop.ViewModels;
using DalveDex.Geometry;
using DalveDex.Layout;
using DalveDex.Rendering;
using DalveDex.Survey;
using DalveDex.Survey.Control;
using DalveDex.CAD;

namespace DalveDex.Desktop.Canvas;

/// <summary>
/// The traverse route editor's paper-space overlay.
///
/// The intent is deliberately simple: get near the suggested line, drag the line as a whole or a
/// control station as a whole, and the route is updated and renumbered.
/// </summary>
public sealed partial class ControlOverlay
{
	/// <summary>
	/// These thresholds are in screen pixels, so picking and snapping behave the same at every
	/// zoom: a peg counts as hit within 9 px, a snap needs 10 px, and a leg needs the cursor within
	/// 6 px of its segment.
	/// </summary>
	private const double PickRadiusPixels = 9d;
	private const double SnapPixels = 10d;
	private const double LegPickPixels = 6d;

	/// <summary>
	/// Both sources are read through delegates on every rebuild, hit test and draw, so the overlay
	/// always sees the host's current network and parcel instead of a copy taken at construction.
	/// </summary>
	private readonly Func<ControlNetwork> network;
	private readonly Func<IReadOnlyList<SurveyPoint>> parcel;
	/// <summary>
	/// Load and Apply each have their own guard; when Enter yields no scope, the call returns
	/// without touching any state.
	/// </summary>
	private readonly ReentryGuard loadGuard = new("Traverse overlay load", 8);
	private readonly ReentryGuard applyGuard = new("Traverse overlay apply", 8);

	/// <summary>
	/// The route and content are always derived from settings by Rebuild, so any code that assigns
	/// settings must rebuild, or the route and drawing will no longer match them.
	/// </summary>
	private ControlSurveySettings? settings;
	private ControlRoute? route;
	private KeyPlanContent? content;

	/// <summary>What the dragged peg was and where it began.</summary>
	private (PegRef Peg, ControlRoute Route, ControlSurveySettings Settings)? drag;

	/// <summary>
	/// Snapshot for leg, control-station and endpoint drags: the hit, the ground point where the
	/// press began, and the route and settings as they were. Each DragTo recomputes from this
	/// start, so moves never pile up.
	/// </summary>
	private (OverlayHit Hit, Coordinate Start, ControlRoute Route, ControlSurveySettings Settings)? gesture;
	/// <summary>
	/// pointer is the latest ground position of the cursor during a gesture; snapped is the point a
	/// drag would land on, which Draw marks with a crosshair.
	/// </summary>
	private Coordinate? pointer;
	private Coordinate? snapped;
	/// <summary>
	/// The annotation key, the annotation as found at the press, and the press point in page units;
	/// every reported offset is a page-space delta from this start.
	/// </summary>
	private (string Key, KeyPlanAnnotation Annotation, PagePoint Start)? annotationGesture;

	public ControlOverlay(Func<ControlNetwork> network, Func<IReadOnlyList<SurveyPoint>> parcel)
	{
		// The delegates are stored and only invoked later, so they must stay callable for the
		// overlay's whole life.
		this.network = network ?? throw new ArgumentNullException(nameof(network));
		this.parcel = parcel ?? throw new ArgumentNullException(nameof(parcel));
	}

	public event EventHandler<ControlSurveySettings>? SettingsChanged;

	public event EventHandler? Changed;

	/// <summary>
	/// Paper serves as the halo behind labels and the fill inside symbols, so it should match the
	/// map background.
	/// </summary>
	public RgbaColor Paper { get; set; } = RgbaColor.Parse("#FFFFFF");

	public bool SnapEnabled { get; set; } = true;

	public bool ShowParcelNames { get; set; } = true;

	/// <summary>
	/// When set and returning a scene, Draw renders the printed plan and annotations become
	/// pickable; null turns both off and leaves the overlay's own drawing.
	/// </summary>
	public Func<KeyPlanScene>? Scene { get; set; }

	public bool DarkTheme { get; set; }

	public bool IsVisible { get; set; }

	/// <summary>A sealed plan cannot be accidentally changed by an enquiry, PDF preview or selection.</summary>
	public bool IsLocked { get; set; }

	public ControlRoute? Route => this.route;

	/// <summary>The settings the current route was rebuilt from, including any edits.</summary>
	public ControlSurveySettings? Settings => this.settings;

	public PegRef? Selected { get; private set; }

	/// <summary>
	/// The route is validated again on every read, so the report always matches the current route,
	/// including a live drag preview; it is null when there is no route.
	/// </summary>
	public RouteReport? Report => this.route?.Validate(TraverseRouteGenerator.MaximumLegMetres);

	public void Load(ControlSurveySettings? value)
	{
		using ReentryGuard.Scope? guard = this.loadGuard.Enter();

		// A nested Load arriving while one is running is dropped here, so a Changed handler that
		// reloads cannot recurse.
		if (guard is null)
		{
			return;
		}

		this.LoadCore(value);
	}

	private void LoadCore(ControlSurveySettings? value)
	{
		this.settings = value;
		// Any pending peg drag is discarded, so a later EndDrag cannot commit a snapshot taken
		// against the settings that were replaced. Unlike ApplyCore, SettingsChanged is not
		// raised, so a host load is not echoed back to the host.
		this.drag = null;
		this.Rebuild();

		// A selection pointing past the end of its half after the rebuild is dropped. For example,
		// outbound index 4 is cleared when the rebuilt outbound half has only 3 pegs.
		if (this.Selected is { } peg && (this.route is null || peg.Index >= this.route.Pegs(peg.Leg).Count))
		{
			this.Selected = null;
		}

		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Converts the surveyor's current entry, route and exit into the editable overlay model.
	///
	/// An empty route becomes direct ties.
	/// </summary>
	public static (ControlRoute? Route, KeyPlanContent? Content) FromSettings(
		ControlSurveySettings? settings,
		ControlNetwork? network,
		IReadOnlyList<SurveyPoint>? parcel)
	{
		// Network and parcel must be supplied even when settings is null, since the null check on
		// settings comes after these.
		ArgumentNullException.ThrowIfNull(network);
		ArgumentNullException.ThrowIfNull(parcel);

		// With no settings, or a key plan that has no content, both results are null, and the
		// overlay then has no route and draws nothing.
		if (settings is null || ControlSurveyViewModel.BuildKeyPlan(settings, network, parcel) is not { HasContent: true } content)
		{
			return (null, null);
		}

		// Stored points are [easting, northing] arrays; the filters below drop any entry shorter
		// than two values before this is called.
		static Coordinate At(double[] p) => new(p[0], p[1]);

		var inbound = settings.GeneratedRoute.Where(p => p.Length >= 2).Select(At).ToList();
		var outbound = settings.GeneratedExitRoute.Where(p => p.Length >= 2).Select(At).ToList();

		// Older projects may not carry name arrays; their pegs are then named from the prefix and start.
		bool inboundNamed = settings.GeneratedRouteNames.Count == inbound.Count;
		// Stored names are used only when their count matches the point count exactly. Otherwise
		// every peg in that half is named from prefix and start: with prefix P, start 10 and three
		// inbound pegs, inbound gets PegName(P, 10..12) and outbound continues from 13.
		bool outboundNamed = settings.GeneratedExitRouteNames.Count == outbound.Count;

		// An unknown or null station id leaves that end of the route empty instead of throwing.
		RouteStation? Station(string? id)
		{
			ControlPoint? point = id is null ? null : network.Find(id);
			return point is null ? null : new RouteStation(point.Id, point.Position);
		}

		// Entry and exit points are found by exact id among the current parcel points; no match
		// yields a null end.
		RouteStation? Parcel(string? id)
		{
			SurveyPoint? point = parcel.FirstOrDefault(p => p.Id == id);
			return point is null ? null : new RouteStation(point.Id, point.Position);
		}

		// A stored "ManuallyEdited" status wins; otherwise any peg makes the route Generated, and
		// no pegs at all means direct ties (None). The built route goes through Renumber before it
		// is returned.
		var route = new ControlRoute
		{
			EntryControl = Station(settings.EntryStation),
			Inbound = inbound.Select((c, i) => new RoutePeg(inboundNamed ? settings.GeneratedRouteNames[i] : KeyPlanContent.PegName(settings.PegPrefix, settings.PegStart + i), c)).ToArray(),
			EntryPoint = Parcel(settings.ParcelReference),
			ExitPoint = Parcel(settings.ExitParcelPoint),
			Outbound = outbound.Select((c, i) => new RoutePeg(outboundNamed ? settings.GeneratedExitRouteNames[i] : KeyPlanContent.PegName(settings.PegPrefix, settings.PegStart + inbound.Count + i), c)).ToArray(),
			ExitControl = Station(settings.ExitStation),
			PegPrefix = settings.PegPrefix,
			PegStart = settings.PegStart,
			SeparateReturnPegNames = settings.SeparateReturnPegNames,
			State =
				settings.RouteStatus == "ManuallyEdited" ? RouteState.ManuallyEdited
					: inbound.Count + outbound.Count > 0 ? RouteState.Generated
						: RouteState.None,
		}.Renumber();

		return (route, content);
	}

	/// <summary>Writes the overlay route back into the settings it came from.</summary>
	public static ControlSurveySettings ToSettings(ControlSurveySettings settings, ControlRoute route)
	{
		ArgumentNullException.ThrowIfNull(settings);
		ArgumentNullException.ThrowIfNull(route);

		// Pegs on either half count; a route with only its ends set stores an empty status.
		bool hasRoute = route.Inbound.Count + route.Outbound.Count > 0;

		// The copy changes only the route fields, so station offsets, callouts and the original
		// route carry over untouched. The status written here reads back through FromSettings:
		// "Proposed" with pegs becomes Generated, and an empty status with no pegs becomes None.
		return settings with
		{
			EntryStation = route.EntryControl?.Name,
			ParcelReference = route.EntryPoint?.Name,
			ExitParcelPoint = route.ExitPoint?.Name,
			ExitStation = route.ExitControl?.Name,
			GeneratedRoute = route.Inbound.Select(p => new[] { p.Position.Easting, p.Position.Northing }).ToArray(),
			GeneratedExitRoute = route.Outbound.Select(p => new[] { p.Position.Easting, p.Position.Northing }).ToArray(),
			GeneratedRouteNames = route.Inbound.Select(p => p.Name).ToArray(),
			GeneratedExitRouteNames = route.Outbound.Select(p => p.Name).ToArray(),
			SeparateReturnPegNames = route.SeparateReturnPegNames,
			RouteStatus = !hasRoute ? string.Empty : route.State == RouteState.ManuallyEdited ? "ManuallyEdited" : "Proposed",
		};
	}

	/// <summary>
	/// The nearest peg on either half of the traverse, in screen pixels.
	///
	/// Returns null when nothing is close enough; the gesture is then the ordinary map pan.
	/// </summary>
	public PegRef? HitTest(Camera camera, ScreenPoint at)
	{
		ArgumentNullException.ThrowIfNull(camera);

		if (!this.IsVisible || this.route is null)
		{
			return null;
		}

		PegRef? best = null;

		// The limit shrinks to each accepted distance, so the nearest peg wins. Because the test
		// is <=, a later peg wins a tie, so an outbound peg beats an inbound one on the same spot.
		double limit = PickRadiusPixels;

		foreach (RouteLeg leg in new[] { RouteLeg.Inbound, RouteLeg.Outbound })
		{
			IReadOnlyList<RoutePeg> pegs = this.route.Pegs(leg);

			for (int i = 0; i < pegs.Count; i++)
			{
				ScreenPoint p = camera.ToScreen(pegs[i].Position);
				double distance = double.Hypot(p.X - at.X, p.Y - at.Y);

				if (distance <= limit)
				{
					limit = distance;
					best = new PegRef(leg, i);
				}
			}
		}

		return best;
	}

	public void Select(PegRef? peg)
	{
		// Choosing a peg clears the selected leg and annotation, so at most one kind of thing is
		// selected.
		this.Selected = peg;
		this.SelectedLeg = null;
		this.SelectedAnnotation = null;
		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Begins dragging the peg under the cursor. The traverse itself is not changed yet.</summary>
	public bool BeginDrag(PegRef peg)
	{
		// A locked plan, or one with no route or settings, refuses the drag, and the caller then
		// treats the press as an ordinary pan.
		if (this.IsLocked || this.route is null || this.settings is null)
		{
			return false;
		}

		this.Selected = peg;
		// Route and settings are captured here, so the drag always has a fixed base to compute
		// from and to undo to.
		this.drag = (peg, this.route, this.settings);
		this.Changed?.Invoke(this, EventArgs.Empty);
		return true;
	}

	/// <summary>Moves the dragged peg in the live preview. The model is untouched until the gesture ends.</summary>
	public void DragTo(Coordinate to)
	{
		if (this.drag is not { } d)
		{
			return;
		}

		// Every move starts from the snapshot route, so the preview reflects only the latest
		// pointer position. Settings are left alone and there is no Rebuild, so stations and
		// content stay as they were during the drag.
		this.route = d.Route.MovePeg(d.Peg.Leg, d.Peg.Index, to);
		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Commits the drag as ONE undo step, no matter how many sensors fired getting there.</summary>
	public void EndDrag(CommandHistory history)
	{
		ArgumentNullException.ThrowIfNull(history);

		// The drag is cleared on every path, so a failed or empty release never leaves a stale
		// snapshot behind.
		if (this.drag is not { } d || this.route is null)
		{
			this.drag = null;
			return;
		}

		this.drag = null;

		// A press and release with no movement leaves the route equal to the snapshot, and no undo
		// step is recorded.
		if (this.route == d.Route)
		{
			return;
		}

		// The name comes from the snapshot route, so the undo description names the peg as it was
		// when the drag began.
		string name = d.Route.Pegs(d.Peg.Leg)[d.Peg.Index].Name;

		// Executing the command runs Apply with the new settings, which rebuilds the route from
		// them and replaces the preview. Its before settings are the snapshot, so undo restores
		// the plan exactly as it was before the drag.
		history.Execute(new RouteEditCommand(
			this,
			"move " + name,
			d.Settings,
			ToSettings(d.Settings, this.route)));
	}

	/// <summary>Applies any edit (move, rename) as one undo step.</summary>
	public void Edit(CommandHistory history, string description, Func<ControlRoute, ControlRoute> edit)
	{
		ArgumentNullException.ThrowIfNull(history);
		ArgumentNullException.ThrowIfNull(edit);

		if (this.IsLocked || this.route is null || this.settings is null)
		{
			return;
		}

		// The edit delegate returns a new route; one equal to the current route produces no
		// history entry.
		var edited = edit(this.route);

		if (edited == this.route)
		{
			return;
		}

		history.Execute(new RouteEditCommand(this, description, this.settings, ToSettings(this.settings, edited)));
	}

	public void Replace(CommandHistory history, string description, ControlSurveySettings next)
	{
		ArgumentNullException.ThrowIfNull(history);
		ArgumentNullException.ThrowIfNull(next);

		var before = this.settings;

		// Without current settings there is nothing to undo to, so the new settings are applied
		// directly and no history entry is made.
		if (before is null)
		{
			this.Apply(next);
			return;
		}

		history.Execute(new RouteEditCommand(this, description, before, next));
	}

	public bool ResetToGenerated(CommandHistory history)
	{
		ArgumentNullException.ThrowIfNull(history);

		var settings = this.settings;

		// A reset needs a stored original route on at least one half; otherwise it reports false
		// and changes nothing.
		if (settings is null || (settings.OriginalRoute.Count == 0 && settings.OriginalExitRoute.Count == 0))
		{
			return false;
		}

		// The name arrays are emptied, so for any non-empty half the count check in FromSettings
		// fails and the pegs are named afresh from prefix and start. The "Proposed" status reads
		// back as Generated.
		var restored = settings with
		{
			GeneratedRoute = settings.OriginalRoute,
			GeneratedExitRoute = settings.OriginalExitRoute,
			GeneratedRouteNames = Array.Empty<string>(),
			GeneratedExitRouteNames = Array.Empty<string>(),
			RouteStatus = "Proposed",
		};

		history.Execute(new RouteEditCommand(this, "reset route to generated", settings, restored));
		return true;
	}

	internal void Apply(ControlSurveySettings? value)
	{
		using ReentryGuard.Scope? guard = this.applyGuard.Enter();

		if (guard is null)
		{
			return;
		}

		this.ApplyCore(value);
	}

	private void ApplyCore(ControlSurveySettings? value)
	{
		// This is the path taken by command Execute and Undo. Unlike LoadCore, it keeps any peg
		// drag and raises SettingsChanged before Changed, so the host can store the new settings
		// before redrawing.
		this.settings = value;
		this.Rebuild();

		if (this.Selected is { } peg && (this.route is null || peg.Index >= this.route.Pegs(peg.Leg).Count))
		{
			this.Selected = null;
		}

		this.SettingsChanged?.Invoke(this, value!);
		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Both delegates are invoked afresh here, so any change the host made to the network or parcel
	/// is picked up on the next rebuild.
	/// </summary>
	private void Rebuild()
	{
		(this.route, this.content) = FromSettings(this.settings, this.network(), this.parcel());
	}

	/// <summary>The selected leg, and which half of the chain it lies on.</summary>
	public (RouteLeg Half, int Index)? SelectedLeg { get; private set; }

	/// <summary>Draws the parcel outline under the traverse.</summary>
	public bool DrawParcel { get; set; }

	/// <summary>"Direct ties" / "Generated" / "Partially edited" / "Manually edited".</summary>
	public string EditState
	{
		get
		{
			// A route with no settings or no pegs is shown as direct ties, whatever else is
			// stored.
			if (this.route is null || this.settings is null || this.route.State == RouteState.None)
			{
				return "Direct ties";
			}

			if (this.route.State == RouteState.Generated)
			{
				return "Generated";
			}

			// Pegs still standing on an original position make the edit partial; peg names are ignored.
			var original = this.settings.OriginalRoute.Concat(this.settings.OriginalExitRoute)
				.Where(p => p.Length >= 2).Select(p => new Coordinate(p[0], p[1])).ToList();

			// Counts the current pegs that still stand on any original position, as judged by
			// SamePlace. With four originals and one peg moved, three still match, giving
			// "Partially edited". If every peg moved, or there are no originals, the result is
			// "Manually edited".
			int changed = this.route.Inbound.Concat(this.route.Outbound)
				.Count(p => original.Any(o => ControlTraverse.SamePlace(o, p.Position)));
			return changed > 0 && original.Count > 0 ? "Partially edited" : "Manually edited";
		}
	}

	/// <summary>What is under the cursor: a peg, an annotation, a station, an endpoint point, or a leg.</summary>
	public OverlayHit? HitTestAny(Camera camera, ScreenPoint at)
	{
		ArgumentNullException.ThrowIfNull(camera);

		if (!this.IsVisible || this.route is null)
		{
			return null;
		}

		// Hits are tried in a fixed order: peg, annotation, control station, entry or exit point,
		// then leg. The first match returns, so a peg lying over a station or a leg always wins.
		if (this.HitTest(camera, at) is { } peg)
		{
			return new OverlayHit(OverlayHitKind.Peg, peg.Leg, peg.Index);
		}

		// Then the printed annotations: grab a name and drag it off a crowded line.
		if (this.AnnotationAt(camera, at) is { } annotation)
		{
			// For annotation, station and endpoint hits, the half and index are placeholders; only
			// Key, StationId or the kind itself carries meaning.
			return new OverlayHit(OverlayHitKind.Annotation, RouteLeg.Inbound, 0) { Key = annotation.Key };
		}

		if (this.content is not null)
		{
			foreach (var station in this.content.Stations)
			{
				// The first station within the pick radius is returned, not the nearest one.
				if (Distance(camera.ToScreen(station.Position), at) <= PickRadiusPixels)
				{
					return new OverlayHit(OverlayHitKind.ControlStation, RouteLeg.Inbound, 0) { StationId = station.Id };
				}
			}
		}

		// Then the entry and exit points at either end of the chain.
		foreach (var (station, hit) in new[]
		{
			(this.route.EntryPoint, OverlayHitKind.EntryPoint),
			(this.route.ExitPoint, OverlayHitKind.ExitPoint),
		})
		{
			if (station is not null && Distance(camera.ToScreen(station.Position), at) <= PickRadiusPixels)
			{
				return new OverlayHit(hit, RouteLeg.Inbound, 0);
			}
		}

		OverlayHit? leg = null;
		double best = double.MaxValue;

		// Each path includes the route's ends; segment i joins path[i] and path[i + 1]. The
		// nearest segment within 6 px wins, and because the test is strict, the first segment
		// keeps a tie.
		foreach (var half in new[] { RouteLeg.Inbound, RouteLeg.Outbound })
		{
			var path = half == RouteLeg.Inbound ? this.route.InboundPath : this.route.OutboundPath;

			for (int i = 0; i + 1 < path.Count; i++)
			{
				double distance = ToSegment(at, camera.ToScreen(path[i].Position), camera.ToScreen(path[i + 1].Position));

				if (distance <= LegPickPixels && distance < best)
				{
					best = distance;
					leg = new OverlayHit(OverlayHitKind.Leg, half, i);
				}
			}
		}

		return leg;
	}

	/// <summary>Selects a leg of the chain (or none), deselecting any peg.</summary>
	public void SelectLeg((RouteLeg Half, int Index)? leg)
	{
		// Setting a leg clears any selected peg, but clearing the leg with null leaves the peg
		// selection as it was.
		this.SelectedLeg = leg;

		if (leg is not null)
		{
			this.Selected = null;
		}

		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Begins the gesture under the cursor: a peg, an annotation, a control station, an endpoint or a leg.
	/// </summary>
	public bool BeginDrag(OverlayHit hit, Coordinate start)
	{
		// Annotation drags are decided before the route checks, so they work even when there is no
		// route; BeginAnnotationDrag applies its own lock check.
		if (hit.Kind == OverlayHitKind.Annotation)
		{
			return this.BeginAnnotationDrag(hit, start);
		}

		if (hit.Kind == OverlayHitKind.Peg)
		{
			// A peg drag clears any selected leg.
			this.SelectedLeg = null;
			// A peg goes through the peg-drag path, which sets drag and leaves gesture null;
			// IsDragging then routes later moves and the release.
			return this.BeginDrag(hit.Peg!.Value);
		}

		if (this.IsLocked || this.route is null || this.settings is null)
		{
			return false;
		}

		if (hit.Kind == OverlayHitKind.ControlStation)
		{
			this.SelectedLeg = null;
			this.Selected = null;

			// A dragged control station moves its display offset only. It must not alter the traverse.
			this.gesture = (hit, start, this.route, this.settings);
			this.pointer = start;
			this.Changed?.Invoke(this, EventArgs.Empty);
			return true;
		}

		// A dragged leg becomes the selected leg.
		if (hit.Kind == OverlayHitKind.Leg)
		{
			// The leg keeps its selection after release, so its highlight in DrawMap stays
			// visible.
			this.SelectedLeg = (hit.Half, hit.Index);
			this.Selected = null;
		}

		// Entry points, exit points and legs share this snapshot; EndGesture later decides from
		// the hit kind how to commit.
		this.gesture = (hit, start, this.route, this.settings);
		this.pointer = start;
		this.Changed?.Invoke(this, EventArgs.Empty);
		return true;
	}

	/// <summary>
	/// Solves the drag live: the chain follows the cursor (or the selected peg).
	/// </summary>
	public void DragTo(Coordinate to, Camera camera)
	{
		ArgumentNullException.ThrowIfNull(camera);

		// The pointer is recorded before any branch, so the cursor readout and EndGesture always
		// see the latest position, and a stale snap marker is cleared.
		this.pointer = to;
		this.snapped = null;

		// An annotation drag takes the gesture first.
		if (this.DragAnnotation(to, false))
		{
			// An open annotation gesture consumes the move, and no peg or leg work follows.
			return;
		}

		if (this.IsDragging && this.route is not null)
		{
			// A dragged peg snaps to any nearby station, parcel point or other peg.
			var fromPeg = this.drag!.Value.Route.Pegs(this.drag.Value.Peg.Leg)[this.drag.Value.Peg.Index].Position;
			// Distances are measured in screen pixels between candidate and cursor. With snapping
			// off every candidate is filtered out; otherwise the nearest within 10 px wins, so
			// with candidates 4 px and 7 px away the 4 px one is used.
			var snapTo = this.SnapCandidates()
				.Where(c => !ControlTraverse.SamePlace(c, fromPeg))
				.Select(c => (Point: c, Distance: Distance(camera.ToScreen(c), camera.ToScreen(to))))
				.Where(x => this.SnapEnabled && x.Distance <= SnapPixels)
				.OrderBy(x => x.Distance)
				.Select(x => (Coordinate?)x.Point)
				.FirstOrDefault();

			this.snapped = snapTo;
			// The snapped point, or the raw cursor when nothing is close enough, goes to the
			// single-argument DragTo, which moves the peg in the snapshot route.
			this.DragTo(snapTo ?? to);
			return;
		}

		if (this.gesture is not { } g)
		{
			return;
		}

		switch (g.Hit.Kind)
		{
			case OverlayHitKind.Leg:
				// The leg moves by the total offset from the press point applied to the snapshot
				// route: a cursor 2 m east and 1 m north of the start always passes (2, 1),
				// however many moves came before.
				this.route = g.Route.MoveLeg(g.Hit.Half, g.Hit.Index, to.Easting - g.Start.Easting, to.Northing - g.Start.Northing);
				break;
			case OverlayHitKind.ControlStation:
				{
					// A display offset only; the traverse itself does not change.
					if (g.Hit.StationId is { } stationId)
					{
						// The new offset is the one stored in the snapshot settings plus the total
						// drag delta. A stored [1, 0] dragged 0.5 m east becomes [1.5, 0]; a
						// station with no stored offset starts from zero.
						double dx = to.Easting - g.Start.Easting;
						double dy = to.Northing - g.Start.Northing;
						double curX = 0;
						double curY = 0;

						if (g.Settings.StationDisplayOffsets.TryGetValue(stationId, out double[]? cur) && cur.Length >= 2)
						{
							curX = cur[0];
							curY = cur[1];
						}

						// A new dictionary is built, so the snapshot settings, which are also the
						// undo state, are never changed in place.
						var offsets = new Dictionary<string, double[]>(g.Settings.StationDisplayOffsets)
						{
							[stationId] = new[] { curX + dx, curY + dy }
						};
						// Settings change and the content is rebuilt at once, so the station is
						// drawn at its new offset, but no history entry is made until EndGesture.
						this.settings = g.Settings with { StationDisplayOffsets = offsets };
						this.Rebuild();
					}

					break;
				}
			default:
				// This leaves entry and exit point drags, where the marker shows the nearest
				// parcel point with no distance cap, the point a release would reassign the end
				// to.
				this.snapped = this.NearestParcelPoint(to)?.Position;
				break;
		}

		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Ends the gesture as ONE undo step, every sensor firing in between collapsed into it.</summary>
	public void EndGesture(CommandHistory history)
	{
		ArgumentNullException.ThrowIfNull(history);

		// The pointer is read before being cleared, because each branch below needs the release
		// position.
		var point = this.pointer;
		this.snapped = null;
		this.pointer = null;

		if (this.annotationGesture is not null)
		{
			var (_, _, start) = this.annotationGesture.Value;
			// With no recorded pointer, the start page point is projected back to ground, so the
			// final report carries a zero offset.
			this.DragAnnotation(point ?? this.Scene?.Invoke()?.Projection.ToGround(start) ?? default, true);
			return;
		}

		if (this.IsDragging)
		{
			this.EndDrag(history); // one undo step, however many sensors fired

			return;
		}

		if (this.gesture is not { } g)
		{
			return;
		}

		// An entry or exit point is reassigned to the parcel point it was dropped on.
		if (g.Hit.Kind == OverlayHitKind.EntryPoint || g.Hit.Kind == OverlayHitKind.ExitPoint)
		{
			// A release with no movement drops at the press point, which usually finds the current
			// end again, and Reassign then records no edit.
			this.DropEndpoint(history, point ?? g.Start);
			return;
		}

		// A control station commits the display offset recorded during the gesture.
		if (g.Hit.Kind == OverlayHitKind.ControlStation)
		{
			this.gesture = null;

			// The settings are compared with the snapshot; an untouched station produces no undo
			// step. The command re-applies the current settings, which already hold the new
			// offset.
			if (this.settings is not null && this.settings != g.Settings)
			{
				history.Execute(new RouteEditCommand(
					this, "move control station", g.Settings, this.settings));
			}

			this.Changed?.Invoke(this, EventArgs.Empty);
			return;
		}

		this.gesture = null;

		// No movement at all must not stamp an otherwise clean plan as edited.
		if (this.route is not null && this.route != g.Route)
		{
			// The command's before state is the snapshot settings, so undo returns the leg to
			// where it was when the press began.
			history.Execute(new RouteEditCommand(
				this, "move leg", g.Settings, ToSettings(g.Settings, this.route)));
		}

		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Reassigns the entry or exit of the traverse to another parcel point, as one undo step.
	/// </summary>
	public bool Reassign(CommandHistory history, bool entry, string pointId)
	{
		ArgumentNullException.ThrowIfNull(history);

		// Reassignment needs settings, an unlocked plan and a point id that exists among the
		// current parcel points; any other case reports false.
		if (this.IsLocked || this.settings is not { } st || this.parcel().All(p => p.Id != pointId))
		{
			return false;
		}

		// A point cannot be both ends of the traverse, and reassigning the same point is no edit.
		string? otherEnd = entry ? st.ExitParcelPoint : st.ParcelReference;
		// Taking the entry end from ParcelReference and the exit end from ExitParcelPoint mirrors
		// how FromSettings builds the route's entry and exit points.
		string? thisEnd = entry ? st.ParcelReference : st.ExitParcelPoint;

		if (pointId == otherEnd || pointId == thisEnd)
		{
			return false;
		}

		// Only the chosen end changes; the pegs are kept, and the rebuilt route runs to the new
		// parcel point.
		var next = entry ? st with { ParcelReference = pointId } : st with { ExitParcelPoint = pointId };

		history.Execute(new RouteEditCommand(
			this,
			(entry ? "entry point " : "exit point ") + pointId,
			st,
			next));

		return true;
	}

	/// <summary>
	/// Reassigns the dragged entry or exit point to the parcel point nearest to where it was dropped.
	/// </summary>
	public bool DropEndpoint(CommandHistory history, Coordinate dropped)
	{
		ArgumentNullException.ThrowIfNull(history);

		// Only an open entry-point or exit-point gesture can be dropped; anything else reports
		// false and leaves all state alone.
		if (this.gesture is not { } g
			|| g.Hit.Kind is not (OverlayHitKind.EntryPoint or OverlayHitKind.ExitPoint))
		{
			return false;
		}

		// The gesture, snap and pointer are cleared before reassigning, so the overlay leaves the
		// gesture even when no edit results.
		this.gesture = null;
		snapped = null;
		pointer = null;

		var near = NearestParcelPoint(dropped);

		// An empty parcel gives no nearest point, and the call then reports false without
		// consulting Reassign.
		bool changed = near is not null
			&& this.Reassign(history, g.Hit.Kind == OverlayHitKind.EntryPoint, near.Id);

		this.Changed?.Invoke(this, EventArgs.Empty);
		return changed;
	}

	/// <summary>
	/// The parcel point nearest to `at` by horizontal distance; no distance cap.
	/// </summary>
	private SurveyPoint? NearestParcelPoint(Coordinate at)
		=> this.parcel().MinBy(p => SurveyMath.HorizontalDistance(p.Position, at).Metres);

	/// <summary>Everything a dragged peg may snap to: control stations, parcel points and the route's own pegs.</summary>
	private IEnumerable<Coordinate> SnapCandidates()
	{
		// Candidates are yielded lazily in the order stations, parcel points, pegs; the ordering
		// in DragTo is by distance, and it keeps this order on ties.
		if (this.content is not null)
		{
			foreach (var station in this.content.Stations)
			{
				yield return station.Position;
			}
		}

		foreach (var q in this.parcel())
		{
			yield return q.Position;
		}

		// During a peg drag, pegs come from the snapshot, so candidates stay where they began
		// instead of moving with the preview.
		var pegRoute = this.drag?.Route ?? this.route;

		if (pegRoute is not null)
		{
			foreach (var peg in pegRoute.Inbound.Concat(pegRoute.Outbound))
			{
				yield return peg.Position;
			}
		}
	}

	/// <summary>
	/// Plain Euclidean distance in pixels, used for station, endpoint and snap tests.
	/// </summary>
	private static double Distance(ScreenPoint a, ScreenPoint b)
		=> double.Hypot(a.X - b.X, a.Y - b.Y);

	/// <summary>
	/// Projects p onto the line through a and b, clamps the projection to the segment, and measures
	/// the distance to that point. With a (0,0), b (10,0) and p (15,3), t is 1.5 clamped to 1,
	/// giving hypot(5, 3) ≈ 5.83. A zero-length segment measures to a.
	/// </summary>
	private static double ToSegment(ScreenPoint p, ScreenPoint a, ScreenPoint b)
	{
		double dx = b.X - a.X;
		double dy = b.Y - a.Y;
		double lengthSquared = dx * dx + dy * dy;
		double t = lengthSquared > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1) : 0;
		return double.Hypot(p.X - (a.X + t * dx), p.Y - (a.Y + t * dy));
	}

	/// <summary>
	/// Begins a gesture on an annotation.
	/// </summary>
	private bool BeginAnnotationDrag(OverlayHit hit, Coordinate start)
	{
		// A drag starts only when the plan is unlocked, the hit carries a key, a scene exists and
		// it still holds an annotation with that key.
		if (this.IsLocked || hit.Key is not { } key || this.Scene?.Invoke() is not { } scene
			|| scene.Annotations.FirstOrDefault(a => a.Key == key) is not { } found)
		{
			return false;
		}

		this.SelectAnnotation(key);
		// The press point is converted to page units once; every later move reports its delta from
		// this point.
		this.annotationGesture = (key, found, scene.Projection.ToPage(start));
		return true;
	}

	/// <summary>Reports the dragged annotation's offset live.</summary>
	private bool DragAnnotation(Coordinate to, bool final)
	{
		if (this.annotationGesture is not { } g || this.Scene?.Invoke() is not { } scene)
		{
			return false;
		}

		var page = scene.Projection.ToPage(to);
		double dx = page.X - g.Start.X;
		double dy = page.Y - g.Start.Y;

		// Non-finite deltas are not reported, but true is still returned, so DragTo treats the
		// move as handled and does nothing else with it.
		if (!double.IsFinite(dx) || !double.IsFinite(dy))
		{
			return true;
		}

		// The gesture ends only on the final call; intermediate calls pass final=false.
		if (final)
		{
			// The final call ends the gesture, so later moves no longer reach the annotation path.
			this.annotationGesture = null;
		}

		// The overlay records no undo step for annotations; whoever handles AnnotationMoved
		// applies the offset, and the final flag tells a live preview from the commit.
		this.AnnotationMoved?.Invoke(this, new AnnotationMove(g.Key, g.Annotation, dx, dy, final));
		this.Changed?.Invoke(this, EventArgs.Empty);
		return true;
	}

	/// <summary>The annotation whose own outline is under `at`.</summary>
	public KeyPlanAnnotation? AnnotationAt(Camera camera, ScreenPoint at)
	{
		ArgumentNullException.ThrowIfNull(camera);
		var scene = this.Scene?.Invoke();

		if (scene is null)
		{
			return null;
		}

		// The cursor goes from screen to ground to page, so it can be compared with annotation
		// boxes and leaders in page units.
		var p = scene.Projection.ToPage(camera.ToWorld(at));
		// Tolerances are set in pixels and then converted to page units. At 4 px per page unit,
		// boxes grow by 0.5 units (2 px) and leaders accept 1 unit (4 px); the floor avoids
		// dividing by zero.
		double mmPerPixel = 1.0 / Math.Max(1e-9, PixelsPerMillimetre(scene, camera));

		// Annotations are searched from last to first, so the one drawn last, on top, wins where
		// several overlap.
		foreach (var a in Enumerable.Reverse(scene.Annotations))
		{
			// A text box counts as hit with a 2 px margin; the leader lines are tried only when no
			// text box is hit.
			bool hit = a.Texts.Any(t =>
			{
				var box = t.Box;
				box = box.Grow(mmPerPixel * 2.0);
				return box.Contains(p);
			});

			if (!hit)
			{
				hit = a.Leader.Any(l => Layout.Annotation.AnnotationSpace.PointSegmentDistance(p, l.Item1, l.Item2) <= mmPerPixel * 4.0);
			}

			if (hit)
			{
				return a;
			}
		}

		return null;
	}

	public event EventHandler<AnnotationMove>? AnnotationMoved;

	/// <summary>Both inks follow the selected theme.</summary>
	private RgbaColor Ink => this.DarkTheme ? RgbaColor.Parse("#E7EAEF") : RgbaColor.Parse("#111111");
	private RgbaColor ParcelInk => this.DarkTheme ? RgbaColor.Parse("#FF6B6B") : RgbaColor.Parse("#E00000");

	/// <summary>
	/// The ground length of one page unit times the camera's pixels per metre: 0.5 m per unit at 20
	/// px per metre gives 10 px per unit.
	/// </summary>
	private static double PixelsPerMillimetre(KeyPlanScene scene, Camera camera)
		=> camera.PixelsPerMetre * scene.Scale.PageToGround(1.0);

	/// <summary>
	/// Turns an annotation key into readable status text: "leg:A&gt;B" becomes "figures of A → B",
	/// "name:P3" becomes "name P3", and a key with no known prefix is returned unchanged.
	/// </summary>
	public static string Describe(string key)
	{
		ArgumentNullException.ThrowIfNull(key);

		return key == "cal" ? "CAL figures"
			: key.StartsWith("leg:", StringComparison.Ordinal) ? "figures of " + key[4..].Replace(">", " → ", StringComparison.Ordinal)
			: key.StartsWith("name:", StringComparison.Ordinal) ? "name " + key[5..]
			: key.StartsWith("callout:", StringComparison.Ordinal) ? "coordinates of " + key[8..]
			: key;
	}

	/// <summary>The key of the selected annotation.</summary>
	public string? SelectedAnnotation { get; private set; }

	/// <summary>The key of the annotation under the cursor.</summary>
	public string? HoveredAnnotation { get; private set; }

	/// <summary>
	/// Selects (or clears) an annotation; selecting one clears the selected peg and leg.
	/// </summary>
	public void SelectAnnotation(string? key)
	{
		this.SelectedAnnotation = key;

		if (key is not null)
		{
			this.Selected = null;
			this.SelectedLeg = null;
		}

		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The status text for what is under `at` ("" when there is nothing), tracking the hovered annotation.
	/// </summary>
	public string Hover(Camera camera, ScreenPoint? at)
	{
		ArgumentNullException.ThrowIfNull(camera);

		// The hovered annotation is cleared and then set again from this hit; Changed fires only
		// when it actually changes, so plain mouse movement does not force a redraw.
		string? before = this.HoveredAnnotation;
		this.HoveredAnnotation = null;
		var text = "";

		if (at is { } p && this.IsVisible)
		{
			var hit = this.HitTestAny(camera, p);

			if (hit is { Kind: OverlayHitKind.Annotation, Key: { } key })
			{
				this.HoveredAnnotation = key;
				text = "Annotation " + Describe(key);
			}
			else if (hit is { Kind: OverlayHitKind.Peg } peg && this.route is not null)
			{
				// The half and index of a peg hit come from HitTest, so they index the current
				// route directly.
				var q = this.route.Pegs(peg.Half)[peg.Index];
				text = string.Create(CultureInfo.InvariantCulture,
					$"{q.Name}   E {q.Position.Easting:F3}   N {q.Position.Northing:F3}   (drag to move; right-click for more)");
			}
			else if (hit is { Kind: OverlayHitKind.Leg } leg && this.route is not null)
			{
				var path = leg.Half == RouteLeg.Inbound ? this.route.InboundPath : this.route.OutboundPath;
				var from = path[leg.Index];
				var to = path[leg.Index + 1];
				// Inverse gives bearing and distance from the start of the leg to its end; the leg
				// reads OK only when strictly under the maximum length.
				var (bearing, distance) = SurveyMath.Inverse(from.Position, to.Position);

				text = string.Create(CultureInfo.InvariantCulture,
					$"Leg {from.Name} → {to.Name}   {BearingText.Format(bearing)}   {distance.Metres:F2} m   {(distance.Metres < TraverseRouteGenerator.MaximumLegMetres ? "OK" : "EXCEEDS 400 m")}");
			}
			else if (hit is { Kind: OverlayHitKind.EntryPoint or OverlayHitKind.ExitPoint } end)
			{
				text = (end.Kind == OverlayHitKind.EntryPoint ? "Entry point " + this.route?.EntryPoint?.Name : "Exit point " + this.route?.ExitPoint?.Name)
					+ " (drag onto another parcel point)";
			}
		}

		if (before != this.HoveredAnnotation)
		{
			this.Changed?.Invoke(this, EventArgs.Empty);
		}

		return text;
	}

	public void Draw(IDrawingSurface surface, Camera camera)
	{
		ArgumentNullException.ThrowIfNull(surface);
		ArgumentNullException.ThrowIfNull(camera);

		// Without content there is nothing to place the drawing on, even when a route exists.
		if (!this.IsVisible || this.content is null)
		{
			return;
		}

		// With a key-plan scene the live map is drawn exactly as the printed plan.
		if (this.DrawMap(surface, camera))
		{
			// When the printed scene was drawn, the overlay's own drawing is skipped entirely.
			return;
		}

		var ink = this.Ink;
		var parcelInk = this.ParcelInk;
		var highlight = RgbaColor.Parse("#FF6A00");
		var paper = this.Paper;

		var label = new TextStyle(ink, 11, TextAnchor.Left) { Halo = paper };
		var small = new TextStyle(Layout.ControlMapColours.Blue(this.DarkTheme), 10.5, TextAnchor.Centre) { Halo = paper };

		// The placer records every drawn box in order, and each label avoids what came before it,
		// so the drawing order below decides which items get first choice of space.
		var placer = new Placer(surface);

		if (this.DrawParcel)
		{
			var points = this.parcel();

			if (points is not null && points.Count >= 2)
			{
				var outline = points.Select(p => camera.ToScreen(p.Position)).ToArray();

				// The outline closes only with three or more points; two points draw a single open
				// line.
				surface.DrawPolyline(outline, new StrokeStyle(parcelInk, 1.2), points.Count >= 3);

				for (int i = 0; i < outline.Length; i++)
				{
					// The modulo joins the last point back to the first, so the placer also avoids
					// the closing edge.
					placer.Line(outline[i], outline[(i + 1) % outline.Length]);
				}
			}
		}

		// Only chain legs from the content are drawn here; the traverse legs come from the route
		// report below.
		foreach (var leg in this.content.Legs.Where(l => l.IsChain))
		{
			var from = camera.ToScreen(leg.Leg.From);
			var to = camera.ToScreen(leg.Leg.To);

			surface.DrawLine(from, to, new StrokeStyle(ink, 1.4));
			placer.Line(from, to);
			// A leg shorter than 40 px on screen gets no bearing and distance label.
			placer.Along(
				from,
				to,
				BearingText.Format(leg.Leg.Bearing, leg.Observation) + "  " + Metres(leg.Leg.Distance.Metres),
				small,
				40.0, // only a genuinely tiny leg has no room for its record at all.
				1.0);
		}

		var report = this.route?.Validate(TraverseRouteGenerator.MaximumLegMetres);
		var named = new HashSet<string>(StringComparer.Ordinal);
		// Report legs are mapped to halves by position: with an inbound path of four points, the
		// first three legs are inbound, and report leg 5 becomes outbound index 2.
		int firstReturnLeg = Math.Max(0, (this.route?.InboundPath.Count ?? 0) - 1);

		for (int n = 0; n < (report?.Legs.Count ?? 0); n++)
		{
			var check = report!.Legs[n];
			var from = camera.ToScreen(check.From.Position);
			var to = camera.ToScreen(check.To.Position);

			// A leg is flagged when it is too long or crosses the cal line; the names of its two
			// ends are collected so their pegs are drawn in warning ink below.
			bool flagged = !check.UnderLimit || check.CrossesCal;
			var legRef = n < firstReturnLeg ? (RouteLeg.Inbound, n) : (RouteLeg.Outbound, n - firstReturnLeg);
			bool selected = this.SelectedLeg is { } s && (s.Half, s.Index) == legRef;

			if (flagged)
			{
				named.Add(check.From.Name);
				named.Add(check.To.Name);
				// Highlights are drawn first, so the dashed leg line lies on top of them.
				surface.DrawLine(from, to, new StrokeStyle(highlight, 5));
			}

			if (selected)
			{
				surface.DrawLine(from, to, new StrokeStyle(RgbaColor.Parse("#FFB000"), 6));
			}

			surface.DrawLine(
				from,
				to,
				new StrokeStyle(flagged ? parcelInk : ink, flagged ? 2.0 : 1.3, LineStyle.Dashed));

			placer.Line(from, to);

			var record = BearingText.Format(check.Bearing) + "  " + Metres(check.Distance.Metres)
				+ "  " + (check.UnderLimit ? "OK" : "EXCEEDS 400 m");

			// Inbound records prefer one side of their line and outbound records the other, so a
			// return leg drawn over the same ground does not stack its label on the inbound one.
			placer.Along(
				from,
				to,
				record,
				flagged ? small with { Colour = parcelInk, Bold = true } : small,
				40.0,
				n < firstReturnLeg ? 1 : -1);
		}

		// The cal line is always labelled, since its minimum length is zero.
		if (this.route?.Cal is { } cal)
		{
			var (calPoint, datumPoint) = cal;
			var calFrom = camera.ToScreen(calPoint.Position);
			var calTo = camera.ToScreen(datumPoint.Position);
			surface.DrawLine(calFrom, calTo, new StrokeStyle(parcelInk, 2.2));
			placer.Line(calFrom, calTo);
			var (bearing, distance) = SurveyMath.Inverse(calPoint.Position, datumPoint.Position);
			placer.Along(
				calFrom,
				calTo,
				BearingText.Format(bearing) + "  " + Metres(distance.Metres) + " (cal)",
				small with { Colour = parcelInk },
				0.0,
				1.0);
		}

		foreach (var station in this.content.Stations)
		{
			var p = camera.ToScreen(station.Position);

			ControlSymbols.Resolve(station.Symbol).Draw(surface, p, 14, ink, paper, 1.5);
			// Station symbols reserve their box, so the names placed later keep clear of them.
			placer.Box(p.X - 8, p.Y - 8, 16, 16);
		}

		// Entry and exit points are drawn as small squares, and their boxes are reserved as well.
		foreach (var station in new[] { this.route?.EntryPoint, this.route?.ExitPoint }.Where(s => s is not null))
		{
			var p = camera.ToScreen(station!.Position);
			surface.DrawPolyline(
				[
					new ScreenPoint(p.X - 5, p.Y - 5),
					new ScreenPoint(p.X + 5, p.Y - 5),
					new ScreenPoint(p.X + 5, p.Y + 5),
					new ScreenPoint(p.X - 5, p.Y + 5),
				],
				new StrokeStyle(parcelInk, 1.5),
				true);
			placer.Box(p.X - 7, p.Y - 7, 14, 14);
		}

		// Names are collected here and placed only after every symbol is drawn, so all symbol
		// boxes are already reserved; station names come first and so get the first choice of
		// space.
		var names = this.content.Stations
			.Select(s => (P: camera.ToScreen(s.Position), Text: s.Id, Style: label))
			.ToList();

		foreach (var leg in new[] { RouteLeg.Inbound, RouteLeg.Outbound })
		{
			IReadOnlyList<RoutePeg> pegs = this.route?.Pegs(leg) ?? Array.Empty<RoutePeg>();

			for (int i = 0; i < pegs.Count; i++)
			{
				var p = camera.ToScreen(pegs[i].Position);
				// The selected peg gets an outer ring; pegs on flagged legs are drawn heavier in
				// warning ink.
				bool selected = this.Selected is { } sel && sel.Leg == leg && sel.Index == i;
				bool wanted = named.Contains(pegs[i].Name);

				if (selected)
				{
					surface.DrawCircle(p, 11, new StrokeStyle(highlight, 2.5), null);
				}

				surface.DrawCircle(p, 6.5, new StrokeStyle(wanted ? parcelInk : ink, wanted ? 2.4 : 1.5), paper);
				surface.DrawCircle(p, 2, null, wanted ? parcelInk : ink);
				placer.Box(p.X - 8, p.Y - 8, 16, 16);

				names.Add((p, pegs[i].Name, wanted ? label with { Colour = parcelInk, Bold = true } : label));
			}
		}

		foreach (var n in names)
		{
			placer.Name(n.P, n.Text, n.Style);
		}

		// Only stations listed in the settings' callouts get a coordinate callout.
		foreach (var station in this.content.Stations.Where(s => this.settings?.Callouts.Contains(s.Id) == true))
		{
			var p = camera.ToScreen(station.Position);
			placer.Callout(
				p,
				station.Position.Northing.ToString("F3", CultureInfo.InvariantCulture) + "mN",
				station.Position.Easting.ToString("F3", CultureInfo.InvariantCulture) + "mE",
				label with { Colour = Layout.ControlMapColours.Blue(this.DarkTheme) },
				ink);
		}

		// The north arrow stands above the first called-out station, or the first station.
		var north = this.content.Stations.FirstOrDefault(s => this.settings?.Callouts.Contains(s.Id) == true)
			?? (this.content.Stations.Count > 0 ? this.content.Stations[0] : null);

		// The north arrow is drawn in screen space, 30 to 70 px above the station, so it keeps the
		// same size at every zoom; screen Y grows downward.
		if (north is not null)
		{
			var at = camera.ToScreen(north.Position);
			var tip = new ScreenPoint(at.X, at.Y - 70);
			var tail = new ScreenPoint(at.X, at.Y - 30);

			surface.DrawLine(tail, tip, new StrokeStyle(ink, 1.4));
			surface.FillPolygon(
				[tip, new ScreenPoint(tip.X - 5, tip.Y + 12), new ScreenPoint(tip.X, tip.Y + 9)],
				ink);
			surface.DrawText(new ScreenPoint(tip.X - 16, tip.Y + 12), "U", label);
			surface.DrawText(new ScreenPoint(tip.X + 6, tip.Y + 12), "N", label);
		}

		// The snap marker shows where the drag would land if released now.
		if (this.snapped is { } snap)
		{
			var q = camera.ToScreen(snap);
			var green = RgbaColor.Parse("#00A050");

			surface.DrawCircle(q, 12, new StrokeStyle(green, 2), null);
			surface.DrawLine(new ScreenPoint(q.X - 16, q.Y), new ScreenPoint(q.X + 16, q.Y), new StrokeStyle(green, 1.2));
			surface.DrawLine(new ScreenPoint(q.X, q.Y - 16), new ScreenPoint(q.X, q.Y + 16), new StrokeStyle(green, 1.2));
		}

		// The cursor readout follows whatever is being dragged.
		if ((this.IsDragging || this.IsGesturing) && this.pointer is { } cursor && report is not null)
		{
			// The readout needs a report; with a selected peg it lists the peg's coordinates and
			// then every reported leg that starts or ends at that peg's name.
			var lines = new List<string>();

			if (this.Selected is { } sel && this.route is not null && sel.Index < this.route.Pegs(sel.Leg).Count)
			{
				var peg = this.route.Pegs(sel.Leg)[sel.Index];
				lines.Add(peg.Name + "  E " + peg.Position.Easting.ToString("F3", CultureInfo.InvariantCulture) + "  N " + peg.Position.Northing.ToString("F3", CultureInfo.InvariantCulture));
				lines.AddRange(report.Legs.Where(l => l.From.Name == peg.Name || l.To.Name == peg.Name)
					.Select(l => string.Create(CultureInfo.InvariantCulture,
						$"{l.From.Name} → {l.To.Name}  {BearingText.Format(l.Bearing)}  {l.Distance.Metres:F2} m  {(l.UnderLimit ? "OK" : "EXCEEDS 400 m")}")));
			}
			else if (this.gesture is { } g)
			{
				// An endpoint drag names the parcel point a release would reassign it to.
				if (g.Hit.Kind is OverlayHitKind.EntryPoint or OverlayHitKind.ExitPoint
					&& this.NearestParcelPoint(cursor) is { } near)
				{
					// The nearest parcel point has no distance cap, so an endpoint drag always
					// names a target.
					lines.Add((g.Hit.Kind == OverlayHitKind.EntryPoint ? "Entry" : "Exit") + " point: " + near.Id);
				}
			}

			var pt = camera.ToScreen(cursor);

			for (int n = 0; n < lines.Count; n++)
			{
				// Lines run 15 px apart below and to the right of the cursor; the first is bold,
				// and any line marked EXCEEDS uses warning ink.
				surface.DrawText(
					new ScreenPoint(pt.X + 18, pt.Y + 22 + n * 15),
					lines[n],
					label with { Colour = lines[n].Contains("EXCEEDS", StringComparison.Ordinal) ? parcelInk : ink, Bold = n == 0 });
			}
		}
	}

	/// <summary>
	/// Fixed two decimals and invariant culture, so distances read the same on every locale.
	/// </summary>
	private static string Metres(double metres)
		=> metres.ToString("F2", CultureInfo.InvariantCulture) + " m";

	/// <summary>
	/// Draws the key-plan scene as printed, with selection and hover highlights on top.
	/// Returns false when there is no scene or a peg or gesture drag is in progress.
	/// </summary>
	private bool DrawMap(IDrawingSurface surface, Camera camera)
	{
		var scene = this.Scene?.Invoke();

		// During a peg or gesture drag, the overlay falls back to its own drawing, which draws the
		// preview route and cursor readout directly.
		if (scene is null || this.IsDragging || this.gesture.HasValue)
		{
			return false;
		}

		double pixelsPerMillimetre = PixelsPerMillimetre(scene, camera);

		// A scale that is zero or not finite cannot map page units to pixels, so the overlay's own
		// drawing is used instead.
		if (!double.IsFinite(pixelsPerMillimetre) || pixelsPerMillimetre <= 0)
		{
			return false;
		}

		var ink = this.Ink;
		var parcelInk = this.ParcelInk;
		var paper = this.Paper;
		var highlight = RgbaColor.Parse("#FFB000");
		var symbolInk = this.DarkTheme ? RgbaColor.Parse("#E8E8E8") : ControlSymbols.Ink;

		// Scene geometry is in page units and goes page to ground to screen.
		ScreenPoint ToScreen(PagePoint p) => camera.ToScreen(scene.Projection.ToGround(p));
		RgbaColor Colour(SceneInk i) => Layout.ControlMapColours.For(i, ink, parcelInk, this.DarkTheme);
		// Line weights are scaled from page units to pixels with a 0.8 px floor: weight 1.2 at 10
		// px per unit gives 3 px.
		double Width(double weight) => Math.Max(0.8, 0.25 * weight * pixelsPerMillimetre);

		// Traverse, chain and cal lines are drawn first; all other plan lines go over the highlights.
		static bool IsNotRouteLine(SceneLine l)
			=> l.Owner != "cal"
				&& !l.Owner.StartsWith("chain:", StringComparison.Ordinal)
				&& (!l.Owner.StartsWith("leg:", StringComparison.Ordinal) || l.Layer != "CONTROL-TRAVERSE");

		if (this.DrawParcel)
		{
			var points = this.parcel();

			if (points is not null && points.Count >= 2)
			{
				surface.DrawPolyline(points.Select(p => camera.ToScreen(p.Position)).ToArray(), new StrokeStyle(parcelInk, 1), points.Count >= 3);
			}
		}

		if (this.SelectedLeg is { } leg && this.route is { } route)
		{
			var path = leg.Half == RouteLeg.Inbound ? route.InboundPath : route.OutboundPath;

			// An index outside the path draws no leg highlight.
			if (leg.Index + 1 < path.Count)
			{
				// The owner key uses the "leg:from>to" form that Describe reads, and it picks out
				// the arcs belonging to the selected leg.
				string owner = "leg:" + path[leg.Index].Name + ">" + path[leg.Index + 1].Name;

				foreach (var arc in scene.Arcs.Where(a => a.Owner == owner))
				{
					surface.DrawArc(ToScreen(arc.Centre), arc.Radius * pixelsPerMillimetre, arc.StartAngle, arc.Sweep, new StrokeStyle(highlight, Width(1.2) + 5));
				}

				surface.DrawLine(
					camera.ToScreen(path[leg.Index].Position),
					camera.ToScreen(path[leg.Index + 1].Position),
					new StrokeStyle(highlight with { A = 90 }, 3, LineStyle.Dashed));
			}
		}

		// Route lines go down right after the selected-leg highlight. Everything else follows
		// further down, over the annotation highlights.
		foreach (var line in scene.Lines.Where(l => !IsNotRouteLine(l)))
		{
			// Route lines keep their dashed flag; the other plan lines drawn later are always
			// solid.
			surface.DrawLine(ToScreen(line.A), ToScreen(line.B), new StrokeStyle(Colour(line.Ink), Width(line.Weight), line.Dashed ? LineStyle.Dashed : LineStyle.Solid));
		}

		foreach (var arc in scene.Arcs)
		{
			surface.DrawArc(ToScreen(arc.Centre), arc.Radius * pixelsPerMillimetre, arc.StartAngle, arc.Sweep, new StrokeStyle(Layout.ControlMapColours.Blue(this.DarkTheme), Width(1.2)));
		}

		foreach (var symbol in scene.Symbols)
		{
			// Beacons are drawn as a filled square of the symbol's size with a centre dot one
			// fifth as wide, at least 1 px.
			if (symbol.Symbol == "beacon")
			{
				double size = symbol.Size * pixelsPerMillimetre;
				var at = ToScreen(symbol.At);

				surface.DrawRectangle(new ScreenPoint(at.X - size / 2, at.Y - size / 2), new ScreenSize(size, size), new StrokeStyle(symbolInk, Width(1)), paper);
				surface.DrawCircle(at, Math.Max(1, size * 0.2), null, symbolInk);
			}
			else
			{
				ControlSymbols.Resolve(symbol.Symbol).Draw(surface, ToScreen(symbol.At), symbol.Size * pixelsPerMillimetre, symbolInk, paper, Width(1.1));
			}
		}

		// Only the selected and hovered annotations are highlighted; the selected one gets a fill,
		// a heavier outline and its leader lines.
		foreach (var annotation in scene.Annotations.Where(a => a.Key == this.SelectedAnnotation || a.Key == this.HoveredAnnotation))
		{
			bool selected = annotation.Key == this.SelectedAnnotation;

			foreach (var text in annotation.Texts)
			{
				var box = text.Box;
				// Boxes grow by 0.3 page units, so the outline clears the text itself.
				box = box.Grow(0.3);
				var corners = box.Corners.Select(ToScreen).ToArray();

				if (selected)
				{
					surface.FillPolygon(corners, highlight with { A = 60 });
				}

				surface.DrawPolyline(corners, new StrokeStyle(selected ? highlight : highlight with { A = 150 }, selected ? 2 : 1), true);
			}

			if (selected)
			{
				foreach (var (from, to) in annotation.Leader)
				{
					surface.DrawLine(ToScreen(from), ToScreen(to), new StrokeStyle(highlight, Width(0.7) + 3));
				}
			}
		}

		// All non-route plan lines go over the highlights and route lines.
		foreach (var line in scene.Lines.Where(IsNotRouteLine))
		{
			surface.DrawLine(ToScreen(line.A), ToScreen(line.B), new StrokeStyle(Colour(line.Ink), Width(line.Weight)));
		}

		foreach (var arrow in scene.Arrows)
		{
			var (backX, backY) = arrow.Back;
			double halfWidth = arrow.Size * 0.31;
			// Builds the arrowhead from its tip: the base centre lies Size along Back, and the
			// corners sit 0.31 Size to either side. With tip (0,0), back (1,0) and size 2, the
			// corners are (2, 0.62) and (2, −0.62).
			var left = new PagePoint(arrow.Tip.X + backX * arrow.Size - backY * halfWidth, arrow.Tip.Y + backY * arrow.Size + backX * halfWidth);
			var right = new PagePoint(arrow.Tip.X + backX * arrow.Size + backY * halfWidth, arrow.Tip.Y + backY * arrow.Size - backX * halfWidth);

			surface.FillPolygon([ToScreen(arrow.Tip), ToScreen(left), ToScreen(right)], Colour(arrow.Ink));
		}

		foreach (var text in scene.Texts)
		{
			double height = text.Height * pixelsPerMillimetre;

			// Text that would be under 3 px tall is skipped, since it would be unreadable.
			if (height >= 3)
			{
				var colour = text.Ink == SceneInk.Control ? Layout.ControlMapColours.Blue(this.DarkTheme) : symbolInk;
				surface.DrawText(ToScreen(text.At), text.Text, new TextStyle(colour, height, text.Anchor) { RotationRadians = text.Rotation });
			}
		}

		// Annotations flagged as conflicting get a dashed outline in warning ink.
		foreach (var annotation in scene.Annotations.Where(a => a.Conflict))
		{
			foreach (var text in annotation.Texts)
			{
				var box = text.Box;
				box = box.Grow(0.4);
				surface.DrawPolyline(box.Corners.Select(ToScreen).ToArray(), new StrokeStyle(parcelInk, 1.2, LineStyle.Dashed), true);
			}
		}

		if (this.ShowParcelNames)
		{
			this.DrawParcelNames(surface, camera, parcelInk);
		}

		// The selected peg is ringed even in the printed view; the bounds check drops a selection
		// left past the end of its half.
		if (this.Selected is { } peg && this.route is { } current && peg.Index < current.Pegs(peg.Leg).Count)
		{
			surface.DrawCircle(camera.ToScreen(current.Pegs(peg.Leg)[peg.Index].Position), 11, new StrokeStyle(highlight, 2.5), null);
		}

		return true;
	}

	/// <summary>Writes each parcel point's id just outside the parcel, away from its centre.</summary>
	private void DrawParcelNames(IDrawingSurface surface, Camera camera, RgbaColor colour)
	{
		var points = this.parcel();

		if (points.Count == 0)
		{
			return;
		}

		// The label direction runs from the parcel points' average position out through each
		// point, so ids sit outside the outline.
		double centreEasting = points.Average(p => p.Position.Easting);
		double centreNorthing = points.Average(p => p.Position.Northing);
		var centre = camera.ToScreen(new Coordinate(centreEasting, centreNorthing));
		var style = new TextStyle(colour, 11, TextAnchor.Centre) { Bold = true };

		foreach (var point in points)
		{
			var p = camera.ToScreen(point.Position);
			double dx = p.X - centre.X;
			double dy = p.Y - centre.Y;
			double length = Math.Sqrt(dx * dx + dy * dy);

			// A point lying on the centre has no direction, so its label goes straight up on
			// screen.
			if (length < 1e-9)
			{
				dx = 0;
				dy = -1;
			}
			else
			{
				dx /= length;
				dy /= length;
			}

			surface.DrawCircle(p, 2, null, colour);
			// Each label sits 14 px out along its direction and 4 px lower, which keeps it clear
			// of the point's dot.
			surface.DrawText(new ScreenPoint(p.X + dx * 14, p.Y + dy * 14 + 4), point.Id, style);
		}
	}

	/// <summary>
	/// Holds whole settings before and after, not a delta; Execute and Undo both go through Apply,
	/// so every redo and undo rebuilds the route from a complete snapshot.
	/// </summary>
	private sealed class RouteEditCommand(
		ControlOverlay overlay,
		string description,
		ControlSurveySettings before,
		ControlSurveySettings after) : IUndoableCommand
	{
		public string Description { get; } = description;

		public void Execute() => overlay.Apply(after);

		public void Undo() => overlay.Apply(before);
	}

	/// <summary>Places labels where they crowd already drawn work the least.</summary>
	private sealed class Placer(IDrawingSurface surface)
	{
		/// <summary>
		/// Screen rectangles already taken by lines, symbols and labels; each placement adds to
		/// them, so the list only grows for one drawing pass.
		/// </summary>
		private readonly List<(double X, double Y, double W, double H)> used = new();

		public void Box(double x, double y, double w, double h)
		{
			this.used.Add((x, y, w, h));
		}

		public void Line(ScreenPoint a, ScreenPoint b)
		{
			// A line is marked with 4 px boxes about every 6 px, with at least 1 and at most 400
			// steps: a 30 px line gets 5 steps and so 6 boxes.
			int steps = Math.Clamp((int)(double.Hypot(b.X - a.X, b.Y - a.Y) / 6), 1, 400);

			for (int i = 0; i <= steps; i++)
			{
				double x = a.X + (b.X - a.X) * i / steps;
				double y = a.Y + (b.Y - a.Y) * i / steps;
				this.used.Add((x - 2, y - 2, 4, 4));
			}
		}

		public void Along(ScreenPoint a, ScreenPoint b, string text, TextStyle style, double minimumLength, double side)
		{
			double dx = b.X - a.X;
			double dy = b.Y - a.Y;

			if (double.Hypot(dx, dy) < Math.Max(1e-6, minimumLength))
			{
				return;
			}

			// Screen Y is flipped to get a maths angle, which is then folded into −90° to 90°, so
			// labels are never drawn upside down.
			double angle = Math.Atan2(-dy, dx);
			angle = angle > Math.PI / 2 ? angle - Math.PI : angle < -Math.PI / 2 ? angle + Math.PI : angle;

			double normalX = -Math.Sin(angle);
			double normalY = -Math.Cos(angle);
			// Text size is estimated from character count; the box is the axis-aligned bound of
			// the rotated text.
			double textWidth = text.Length * style.Size * 0.55;
			double textHeight = style.Size * 1.2;
			double boxWidth = Math.Abs(Math.Cos(angle)) * textWidth + Math.Abs(Math.Sin(angle)) * textHeight;
			double boxHeight = Math.Abs(Math.Sin(angle)) * textWidth + Math.Abs(Math.Cos(angle)) * textHeight;

			(double Score, ScreenPoint At)? best = null;

			// Tries points at five fractions along the line, three offsets and both sides. The
			// search stops at the first offset whose best score is under 1, meaning almost no
			// overlap.
			foreach (double t in new[] { 0.5, 0.35, 0.65, 0.25, 0.75 })
			{
				foreach (double offset in new[] { 8.0, 20.0, 32.0 })
				{
					foreach (double s in new[] { side, -side })
					{
						var at = new ScreenPoint(a.X + dx * t + normalX * offset * s, a.Y + dy * t + normalY * offset * s);
						// The score is the overlap area, plus a small cost for distance and 0.05
						// for the non-preferred side. Overlap is the sum of intersections: a box
						// (0,0,10,10) against a taken (5,5,10,10) costs 25.
						double score = this.Crowding(at.X - boxWidth / 2, at.Y - boxHeight / 2, boxWidth, boxHeight)
							+ offset * 0.01 + (s == side ? 0 : 0.05);

						if (best is null || score < best.Value.Score)
						{
							best = (score, at);
						}
					}

					if (best is { Score: < 1 })
					{
						break;
					}
				}

				if (best is { Score: < 1 })
				{
					break;
				}
			}

			// The loops always score at least one candidate, so a best position always exists;
			// when none is free, the least crowded one is used.
			var place = best!.Value.At;
			surface.DrawText(place, text, style with { Anchor = TextAnchor.Centre, RotationRadians = angle });
			this.used.Add((place.X - boxWidth / 2, place.Y - boxHeight / 2, boxWidth, boxHeight));
		}

		public void Name(ScreenPoint p, string text, TextStyle style)
		{
			double width = text.Length * style.Size * 0.6;
			double height = style.Size * 1.2;

			(double Score, double X, double Y)? best = null;

			// Six positions around the point are tried at each gap (the first gap is the 10 px
			// snap distance), stopping at the first gap that has an almost free spot.
			foreach (double gap in new[] { SnapPixels, 18.0, 28.0 })
			{
				foreach (var (sideX, sideY) in new[] { (1.0, -0.6), (1.0, 0.9), (-1.0, -0.6), (-1.0, 0.9), (0.0, -1.2), (0.0, 1.5) })
				{
					// Right-hand spots start the gap to the right, left-hand spots end the gap to
					// the left, and centred spots straddle the point.
					double x = sideX > 0 ? p.X + gap : sideX < 0 ? p.X - gap - width : p.X - width / 2;
					double y = sideY < 0 ? p.Y - gap - height * 0.2 : p.Y + gap;
					double score = this.Crowding(x, y - height, width, height) + gap * 0.01;

					if (best is null || score < best.Value.Score)
					{
						best = (score, x, y);
					}
				}

				if (best is { Score: < 1 })
				{
					break;
				}
			}

			var (_, bestX, bestY) = best!.Value;
			surface.DrawText(new ScreenPoint(bestX, bestY - height * 0.2), text, style);
			this.used.Add((bestX, bestY - height, width, height));
		}

		public void Callout(ScreenPoint p, string northing, string easting, TextStyle style, RgbaColor leaderInk)
		{
			double width = northing.Length * style.Size * 0.6;
			double height = style.Size * 1.3;

			(double Score, ScreenPoint Elbow, bool Left)? best = null;

			// Four diagonal elbows at three reaches are all scored with no early stop; the box is
			// 2.2 lines tall to hold northing and easting.
			foreach (var (sideX, sideY) in new[] { (-1.0, 1.0), (1.0, 1.0), (-1.0, -1.0), (1.0, -1.0) })
			{
				foreach (double reach in new[] { 30.0, 50.0, 75.0 })
				{
					var elbow = new ScreenPoint(p.X + sideX * reach, p.Y + sideY * reach);
					bool left = sideX < 0;
					double x = left ? elbow.X - width : elbow.X;
					double score = this.Crowding(x, elbow.Y - height, width, height * 2.2) + reach * 0.01;

					if (best is null || score < best.Value.Score)
					{
						best = (score, elbow, left);
					}
				}
			}

			var (_, at, isLeft) = best!.Value;
			double length = double.Hypot(at.X - p.X, at.Y - p.Y);
			// The leader starts 12 px from the station toward the elbow; the reach of at least 30
			// px keeps the length here above zero.
			var start = new ScreenPoint(p.X + (at.X - p.X) / length * 12, p.Y + (at.Y - p.Y) / length * 12);
			double textX = isLeft ? at.X - width : at.X;

			surface.DrawLine(start, at, new StrokeStyle(leaderInk, 1));
			surface.DrawLine(at, new ScreenPoint(isLeft ? textX : textX + width, at.Y), new StrokeStyle(leaderInk, 1));
			surface.DrawText(new ScreenPoint(textX + 2, at.Y - 3), northing, style);
			surface.DrawText(new ScreenPoint(textX + 2, at.Y + 13), easting, style);
			this.used.Add((textX, at.Y - height, width, height * 2.2));
		}

		/// <summary>The area of the box that overlaps work already placed.</summary>
		private double Crowding(double x, double y, double w, double h)
			=> this.used.Sum(u =>
				Math.Max(0, Math.Min(x + w, u.X + u.W) - Math.Max(x, u.X))
				* Math.Max(0, Math.Min(y + h, u.Y + u.H) - Math.Max(y, u.Y)));
	}
}
