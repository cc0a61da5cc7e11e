using DalveDex.Layout.Annotation;
using DalveDex.Rendering;

namespace DalveDex.Layout;

/// <summary>
/// Lays a key plan out as a renderer-neutral <see cref="KeyPlanScene"/>: the traverse, chain, tie
/// and cal lines, the station and beacon symbols, the meridian down from the north arrow, and the
/// annotations — leg figures (<c>leg:FROM&gt;TO</c>, <c>cal</c>), station names (<c>name:ID</c>) and
/// coordinate callouts (<c>callout:ID</c>) — each set where it collides least, or where the user
/// moved it (<see cref="KeyPlanContent.AnnotationOffsets"/>).
/// </summary>
public static class KeyPlanComposer
{
    private const string TraverseLayer = "CONTROL-TRAVERSE";
    private const string CalLayer = "CONTROL-CAL";
    private const string LabelLayer = "CONTROL-LABELS";
    private const string SymbolLayer = "CONTROL";

    /// <summary>Composes the scene for <paramref name="content"/> drawn through <paramref name="projection"/> in <paramref name="area"/>.</summary>
    /// <param name="content">What the key plan shows.</param>
    /// <param name="projection">Ground to page.</param>
    /// <param name="area">The drawing area; annotations are kept inside it.</param>
    /// <param name="textHeight">The labels' height, page millimetres.</param>
    /// <param name="cased">The plan's text-case rule.</param>
    /// <param name="reserved">Page boxes already taken (caption, arrow, notes).</param>
    /// <param name="arrowPoint">The foot of the north arrow, where the meridian to the reference station starts.</param>
    /// <param name="referenceId">The station the meridian runs down to.</param>
    public static KeyPlanScene Compose(KeyPlanContent content, PlanProjection projection, PageRect area,
        double textHeight, Func<string?, string?> cased, List<PageRect> reserved, PagePoint? arrowPoint, string? referenceId)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(projection);
        ArgumentNullException.ThrowIfNull(cased);
        ArgumentNullException.ThrowIfNull(reserved);

        var scene = new KeyPlanScene { Scale = projection.Scale, Projection = projection, Area = area, TextHeight = textHeight };
        var space = new AnnotationSpace(area, textHeight * 0.3);
        var display = content.Display;
        double symbolSize = textHeight * 1.6;
        string Case(string text) => cased(text) ?? text;

        foreach (var box in reserved.Where(r => r.IsUsable))
            space.AddText(OrientedBox.Upright(box), "reserved");

        // The lines first: every label is then kept off them.
        foreach (var leg in content.Legs)
        {
            var (a, b) = (projection.ToPage(leg.Leg.From), projection.ToPage(leg.Leg.To));
            string route = leg.Leg.FromId + ">" + leg.Leg.ToId;
            string owner = leg.IsCal ? "cal" : leg.IsChain ? "chain:" + route : "leg:" + route;
            var ink = leg.IsCal ? SceneInk.Parcel : leg.IsProposed ? SceneInk.Control : SceneInk.Ink;
            scene.Lines.Add(new SceneLine(a, b, ink, leg.IsChain ? 1.4 : 1.2, leg.IsProposed,
                leg.IsCal ? CalLayer : TraverseLayer, owner));
            space.AddSegment(a, b, ObstacleKind.Line, owner);

            if (display.ObservationArcs && leg.Observation.Length > 0 && Length(a, b) > 1e-9)
            {
                // A short arc about the observing station, across the leg, marks the observation.
                double angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
                double radius = Math.Min(textHeight * 2, Length(a, b) / 3);
                scene.Arcs.Add(new SceneArc(a, radius, angle - (Math.PI / 9), 2 * Math.PI / 9, "leg:" + route));
            }
        }

        var stations = new List<(string Id, PagePoint At)>();
        foreach (var station in content.Stations)
            stations.Add(AddSymbol(scene, space, station.Id, projection.ToPage(station.Position), station.Symbol, symbolSize));
        foreach (var peg in content.ProposedStations)
            stations.Add(AddSymbol(scene, space, peg.Id, projection.ToPage(peg.Position), content.TraverseSymbolName, symbolSize));
        foreach (var point in content.ParcelPoints)
            stations.Add(AddSymbol(scene, space, point.Id, projection.ToPage(point.Position), "beacon", PlanAnnotationLayout.BeaconSideMillimetres));

        // The meridian: from the foot of the north arrow straight down to the reference station.
        if (arrowPoint is { } foot && stations.FirstOrDefault(s => s.Id == referenceId) is { Id: not null } reference
            && reference.At.Y - (symbolSize / 2) > foot.Y)
        {
            var end = new PagePoint(foot.X, reference.At.Y - (symbolSize / 2));
            scene.Lines.Add(new SceneLine(foot, end, SceneInk.Ink, 0.7, false, SymbolLayer, "north"));
            space.AddSegment(foot, end, ObstacleKind.Line, "north");
        }

        var placer = new Placing(scene, space, content, textHeight);

        if (display.Bearings || display.Distances)
        {
            foreach (var leg in content.Legs)
            {
                var (a, b) = (projection.ToPage(leg.Leg.From), projection.ToPage(leg.Leg.To));
                if (Length(a, b) < 1e-6)
                    continue;
                string key = leg.IsCal ? "cal" : "leg:" + leg.Leg.FromId + ">" + leg.Leg.ToId;
                var ink = leg.IsCal ? SceneInk.Parcel : leg.IsProposed ? SceneInk.Control : SceneInk.Ink;
                placer.LegFigures(key, a, b, display.Bearings ? leg.BearingText : null,
                    display.Distances ? leg.DistanceText : null, ink);
            }
        }

        if (display.StationLabels)
        {
            foreach (var (id, at) in stations)
                placer.Name("name:" + id, Case(id), at, symbolSize / 2, "station:" + id);
        }

        if (display.Coordinates)
        {
            foreach (var station in content.Stations.Where(s => content.Callouts.Contains(s.Id)))
            {
                string[] lines =
                [
                    station.Position.Northing.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "mN",
                    station.Position.Easting.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "mE",
                ];
                placer.Callout("callout:" + station.Id, lines, projection.ToPage(station.Position), symbolSize / 2, "station:" + station.Id);
            }
        }

        content.Placements?.Clear();
        foreach (var annotation in scene.Annotations)
            content.Placements?.Add(annotation);
        return scene;
    }

    private static (string Id, PagePoint At) AddSymbol(KeyPlanScene scene, AnnotationSpace space, string id, PagePoint at, string symbol, double size)
    {
        scene.Symbols.Add(new SceneSymbol(at, symbol, size));
        space.AddSymbol(at, size / 2, "station:" + id);
        return (id, at);
    }

    private static double Length(PagePoint a, PagePoint b) => double.Hypot(b.X - a.X, b.Y - a.Y);

    /// <summary>Turns a rotation by a half turn when it would read upside down.</summary>
    private static double Readable(double rotation) =>
        rotation > Math.PI / 2 ? rotation - Math.PI : rotation < -Math.PI / 2 ? rotation + Math.PI : rotation;

    /// <summary>The annotation placer for one scene: every label is scored against what is already recorded, then recorded itself.</summary>
    private sealed class Placing(KeyPlanScene scene, AnnotationSpace space, KeyPlanContent content, double height)
    {
        private readonly double characterWidth = height * 0.62;

        /// <summary>A leg's bearing on one side of it and its distance on the other, both reading along it.</summary>
        public void LegFigures(string key, PagePoint a, PagePoint b, string? bearing, string? distance, SceneInk ink)
        {
            var mid = new PagePoint((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            double rotation = Readable(Math.Atan2(-(b.Y - a.Y), b.X - a.X));
            // The text's up direction on the page (y down).
            double upX = -Math.Sin(rotation), upY = -Math.Cos(rotation);
            double alongX = Math.Cos(rotation), alongY = -Math.Sin(rotation);
            double stand = height * 0.9;

            List<(string Text, PagePoint Centre)> Candidate(double along, double side)
            {
                var at = new PagePoint(mid.X + (alongX * along), mid.Y + (alongY * along));
                var result = new List<(string, PagePoint)>();
                if (bearing is not null)
                    result.Add((bearing, new PagePoint(at.X + (upX * stand * side), at.Y + (upY * stand * side))));
                if (distance is not null)
                    result.Add((distance, new PagePoint(at.X - (upX * stand * side), at.Y - (upY * stand * side))));
                return result;
            }

            double reach = Length(a, b) * 0.3;
            var candidates = new[] { (0.0, 1.0), (0.0, -1.0), (-reach, 1.0), (reach, 1.0), (-reach, -1.0), (reach, -1.0) }
                .Select(c => Candidate(c.Item1, c.Item2));
            Place(key, mid, candidates, rotation, ink, PlanFontRole.Bearing, null, centreOffset: true);
        }

        /// <summary>A station's name beside its symbol, upright.</summary>
        public void Name(string key, string text, PagePoint at, double radius, string symbolOwner)
        {
            double w = Width(text), gap = radius + (height * 0.4);
            (double X, double Y)[] directions = [(1, -1), (-1, -1), (1, 1), (-1, 1), (0, -1.2), (0, 1.2), (1.3, 0), (-1.3, 0)];
            var candidates = directions.Select(d => new List<(string, PagePoint)>
            {
                (text, new PagePoint(at.X + (d.X * (gap + (w / 2))), at.Y + (d.Y * (gap + (height / 2))))),
            });
            Place(key, at, candidates, 0, SceneInk.Ink, PlanFontRole.PointLabel, symbolOwner, centreOffset: false);
        }

        /// <summary>A station's coordinates, stacked, off a leader from the station.</summary>
        public void Callout(string key, string[] lines, PagePoint at, double radius, string symbolOwner)
        {
            double w = lines.Max(Width), reach = radius + (height * 4);
            var candidates = new (double X, double Y)[] { (1, -1), (-1, -1), (1, 1), (-1, 1) }.Select(d =>
            {
                var centre = new PagePoint(at.X + (d.X * (reach + (w / 2))), at.Y + (d.Y * reach));
                return lines.Select((line, i) =>
                    (line, new PagePoint(centre.X, centre.Y + ((i - ((lines.Length - 1) / 2.0)) * height * 1.3)))).ToList();
            });
            Place(key, at, candidates, 0, SceneInk.Control, PlanFontRole.Coordinate, symbolOwner, centreOffset: false, leaderFrom: radius);
        }

        private double Width(string text) => Math.Max(1, text.Length) * characterWidth;

        /// <summary>
        /// Sets one annotation: at the user's offset when there is one, else at the cheapest candidate;
        /// records it in the space and the scene.
        /// </summary>
        private void Place(string key, PagePoint anchor, IEnumerable<List<(string Text, PagePoint Centre)>> candidates,
            double rotation, SceneInk ink, PlanFontRole role, string? exemptSymbol, bool centreOffset, double? leaderFrom = null)
        {
            List<(string Text, PagePoint Centre)>? best = null;
            double bestCost = double.MaxValue;
            foreach (var candidate in candidates)
            {
                if (candidate.Count == 0)
                    return;
                double cost = candidate.Sum(t => space.TextCost(Box(t.Text, t.Centre, rotation), exemptSymbol));
                if (cost < bestCost)
                {
                    (best, bestCost) = (candidate, cost);
                }
            }

            if (best is null)
                return;

            var leader = new List<(PagePoint, PagePoint)>();
            if (content.AnnotationOffsets.TryGetValue(key, out var offset) && offset is { Length: >= 2 }
                && double.IsFinite(offset[0]) && double.IsFinite(offset[1]))
            {
                // The stored offset runs from the anchor to the annotation's centre (legs and cal) or
                // to its box's top-left corner (names and callouts).
                var bounds = Union(best.Select(t => Box(t.Text, t.Centre, rotation).Bounds));
                var target = centreOffset ? bounds.Centre : bounds.TopLeft;
                double dx = anchor.X + offset[0] - target.X, dy = anchor.Y + offset[1] - target.Y;
                best = [.. best.Select(t => (t.Text, t.Centre.Offset(dx, dy)))];
                if (ControlLeaderEdit.Read(offset) is { } edit)
                    rotation = edit.Alignment switch
                    {
                        ControlLeaderAlignment.Manual => edit.Degrees * Math.PI / 180,
                        ControlLeaderAlignment.Horizontal => 0,
                        _ => rotation,
                    };
                bestCost = best.Sum(t => space.TextCost(Box(t.Text, t.Centre, rotation), exemptSymbol));
                var moved = Union(best.Select(t => Box(t.Text, t.Centre, rotation).Bounds));
                if (!moved.Contains(anchor))
                {
                    var bend = ControlLeaderEdit.Read(offset) is { } e && (e.BendX != 0 || e.BendY != 0)
                        ? anchor.Offset(e.BendX, e.BendY) : (PagePoint?)null;
                    var tip = ControlLeaderEdit.Read(offset) is { } f
                        ? new PagePoint(moved.X + (moved.Width * f.TipFraction), moved.Bottom)
                        : Nearest(moved, anchor);
                    if (bend is { } via)
                        leader.AddRange([(anchor, via), (via, tip)]);
                    else
                        leader.Add((anchor, tip));
                }
            }
            else if (leaderFrom is { } radius)
            {
                var box = Union(best.Select(t => Box(t.Text, t.Centre, rotation).Bounds));
                var tip = Nearest(box, anchor);
                double length = Length(anchor, tip);
                if (length > radius)
                {
                    var start = new PagePoint(anchor.X + ((tip.X - anchor.X) * radius / length), anchor.Y + ((tip.Y - anchor.Y) * radius / length));
                    leader.Add((start, tip));
                }
            }

            var texts = best.Select(t => new SceneText(t.Text, Baseline(t.Centre, rotation), height, rotation,
                TextAnchor.Centre, role, ink, LabelLayer, key, Box(t.Text, t.Centre, rotation))).ToList();
            var touches = texts.SelectMany(t => space.Touching(t.Box)).Where(o => o != key && o != exemptSymbol).Distinct().ToList();
            foreach (var text in texts)
            {
                scene.Texts.Add(text);
                space.AddText(text.Box, key);
            }

            foreach (var (from, to) in leader)
            {
                scene.Lines.Add(new SceneLine(from, to, ink, 0.7, false, LabelLayer, key));
                space.AddSegment(from, to, ObstacleKind.Leader, key);
            }

            if (leader.Count > 0)
            {
                // The leader's head at the station end, pointing at what the annotation names.
                var (tipPoint, back) = leader[0];
                double length = Length(tipPoint, back);
                if (length > 1e-9)
                    scene.Arrows.Add(new SceneArrow(tipPoint, ((back.X - tipPoint.X) / length, (back.Y - tipPoint.Y) / length),
                        height * 0.6, ink, LabelLayer));
            }

            var all = Union(texts.Select(t => t.Box.Bounds));
            scene.Annotations.Add(new KeyPlanAnnotation(key, all, anchor, all.Centre, leader)
            {
                Conflict = bestCost >= AnnotationSpace.Collision,
                Score = bestCost,
                Touches = touches,
                Texts = texts,
            });
        }

        private OrientedBox Box(string text, PagePoint centre, double rotation) =>
            OrientedBox.Text(centre, Width(text), height * 1.2, -rotation);

        /// <summary>The baseline start of a centred text whose middle is at <paramref name="centre"/>.</summary>
        private PagePoint Baseline(PagePoint centre, double rotation) =>
            new(centre.X + (Math.Sin(rotation) * height * 0.35), centre.Y + (Math.Cos(rotation) * height * 0.35));

        private static PageRect Union(IEnumerable<PageRect> boxes)
        {
            var list = boxes.ToList();
            double x = list.Min(b => b.X), y = list.Min(b => b.Y);
            return new PageRect(x, y, list.Max(b => b.Right) - x, list.Max(b => b.Bottom) - y);
        }

        private static PagePoint Nearest(PageRect box, PagePoint p) =>
            new(Math.Clamp(p.X, box.X, box.Right), Math.Clamp(p.Y, box.Y, box.Bottom));
    }
}
