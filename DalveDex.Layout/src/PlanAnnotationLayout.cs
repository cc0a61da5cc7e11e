using System;
using System.Collections.Generic;
using System.Linq;
using DalveDex.Survey;

namespace DalveDex.Layout;

/// <summary>
/// The placement of point identifiers, leg annotations and the
/// coordinate tie on a plan page. It is kept apart from the renderers
/// (which own the text and the line work), so every rule here — outward
/// bisector, trial angles, conflict costs, crowded-leg row stacking, the
/// choice of tie ray — runs against deterministic input.
/// </summary>
public static partial class PlanAnnotationLayout
{
    /// <summary>
    /// The arm of a labelled point's small cross; a point label's leader
    /// starts this far from the point.
    /// </summary>
    public const double CrossArm = 1.8;

    /// <summary>
    /// The gap between a point and its identifier's box on the nearest
    /// ring of trial positions.
    /// </summary>
    public const double PointLabelGap = 2;

    /// <summary>The side of the reference beacon drawn at the coordinate tie's reference point.</summary>
    public const double BeaconSideMillimetres = 2.4;

    /// <summary>
    /// A deterministic width approximation for labels drawn by renderers
    /// that cannot report a measured advance width. Splits on
    /// line-feeds — box width is the longest line, not the total.
    /// </summary>
    public static double ApproximateWidth(string text, double heightMm)
    {
        if (string.IsNullOrEmpty(text))
            return 0;

        if (text.Contains('\n'))
        {
            var lines = text.Replace("\r\n", "\n").Split('\n');
            int maxLength = 0;
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].Length > maxLength) maxLength = lines[i].Length;

            return maxLength * heightMm * 0.62;
        }

        return text.Length * heightMm * 0.62;
    }

    /// <summary>
    /// Computes the on-page boxes and leaders.
    /// <paramref name="reserved"/> holds boxes already taken on the page,
    /// so a point label steers clear of them.
    /// </summary>
    public static PlanAnnotations Compose(PlanLayout layout, PlanSurveyContent survey,
        IEnumerable<PageRect>? reserved = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(survey);

        var template = layout.Template;

        IReadOnlyList<(PlacedAnnotation annotation, PlanFontRole role)> split;
        if (!template.AnnotateLegs || template.LegAnnotation != LegAnnotationStyle.SplitBearing)
            split = Array.Empty<(PlacedAnnotation, PlanFontRole)>();
        else
            split = SplitLegs(layout, survey);

        var legBoxes = split.Select(l => l.annotation.Box).ToList();

        CoordinateTieGeometry? tie =
            template.ShowCoordinateTie && template.Composition == PlanComposition.ChartingHeader
                ? CoordinateTie(layout, survey, legBoxes)
                : null;

        var tieTextBox = PageRect.Empty;

        var tieRays = new List<(PagePoint, PagePoint)>();

        var occupied = new List<PageRect>(legBoxes);

        if (reserved is not null)
            occupied.AddRange(reserved);

        if (tie is not null)
        {
            occupied.Add(TieTextBox(layout, tie));

            if (tie.EastingBox.IsUsable)
                occupied.Add(tie.EastingBox);

            tieRays.AddRange(tie.Rays);
        }

        IReadOnlyList<PlacedAnnotation> points;
        if (!survey.HasBoundary || !template.ShowPointLabels)
            points = Array.Empty<PlacedAnnotation>();
        else
            points = PointLabels(layout, survey, occupied, tieRays);

        return new PlanAnnotations(split, tie, tieTextBox, points);
    }

    /// <summary>
    /// Where the tie's own text box renders, so assembly can reserve it:
    /// a point label must never be written across the tie it belongs to.
    /// With an easting anchor the text is a single-row box; otherwise a
    /// two-row box, or, along a vertical leg, a box beside that leg.
    /// </summary>
    public static PageRect TieTextBox(PlanLayout layout, CoordinateTieGeometry tie)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(tie);

        double height = Math.Max(layout.AnnotationTextHeight * 1.25, 2);
        double width = ApproximateWidth("0000000.000mN", height);

        if (tie.EastingAnchor is not null)
            return new PageRect(tie.TextAnchor.X, tie.TextAnchor.Y - height,
                width, height * 1.3);

        if (!tie.AlongVertical)
            return new PageRect(tie.TextAnchor.X, tie.TextAnchor.Y - height, width, height * 2.6);

        return new PageRect(tie.TextAnchor.X - height - 1,
            tie.TextAnchor.Y - width, height * 2 + 2, width);
    }

    /// <summary>The survey's points projected to page coordinates.</summary>
    public static PagePoint[] Ring(PlanLayout layout, PlanSurveyContent survey)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(survey);

        return survey.Points.Select(p => layout.Projection.ToPage(p.Position)).ToArray();
    }

    /// <summary>
    /// Places each leg's bearing on its outer side and its distance on
    /// the inner side, both reading along the leg. The bearing splits
    /// into degrees and minutes toward the two ends when the leg has room
    /// for them. A leg too short for its text stacks bearing and distance
    /// in rows off a leader instead. The text is never rounded for layout.
    /// </summary>
    public static IReadOnlyList<(PlacedAnnotation annotation, PlanFontRole role)> SplitLegs(
        PlanLayout layout, PlanSurveyContent survey)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(survey);

        double height = layout.AnnotationTextHeight;
        var ring = Ring(layout, survey);
        // An open traverse has one leg fewer than points; a closed boundary wraps from the last
        // point back to the first.
        int edges = survey.HasBoundary ? ring.Length : ring.Length - 1;
        var result = new List<(PlacedAnnotation, PlanFontRole)>();

        for (int i = 0; i < edges && i < survey.Legs.Count; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Length];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len = double.Hypot(dx, dy);

            // Coincident points give no direction to read along, so such a leg gets no text.
            if (len < 1e-6)
                continue;

            double ux = dx / len, uy = dy / len;
            double nx = -uy, ny = ux;
            var mid = new PagePoint((a.X + b.X) / 2, (a.Y + b.Y) / 2);

            // The normal starts to the left of the direction of travel. A probe half a unit along
            // it that lands inside flips it, so positive side always means outward whatever the
            // ring's winding.
            if (survey.HasBoundary && Inside(ring, new PagePoint(mid.X + nx * 0.5, mid.Y + ny * 0.5)))
            {
                nx = -nx;
                ny = -ny;
            }

            // Page y grows downward, so dy is negated to get the conventional angle before it is
            // folded into a readable range.
            double rotation = Readable(Math.Atan2(-dy, dx));
            double upX = -Math.Sin(rotation), upY = -Math.Cos(rotation);

            PagePoint Anchor(double along, double side)
            {
                // On the side the text's top faces, the baseline sits
                // close to the leg; on the other side it stands further
                // off so the text itself clears the leg.
                double clearance = nx * side * upX + ny * side * upY > 0
                    ? height * 0.45 : height * 1.35;
                return new PagePoint(
                    a.X + ux * len * along + nx * side * clearance,
                    a.Y + uy * len * along + ny * side * clearance);
            }

            PlacedAnnotation Make(string text, PagePoint p)
            {
                double width = ApproximateWidth(text, height);
                return new PlacedAnnotation(
                    text, p, rotation, RotatedBox(p, width, height, rotation),
                    true, false);
            }

            var leg = survey.Legs[i];

            // Crowded-leg row stacking: when the leg is too short for its
            // text, place Bearing on one row and Distance on the row
            // below, off a leader from the leg's midpoint, instead of
            // letting them overlap or shrinking the text.
            double bearingWidth = ApproximateWidth(leg.Bearing, height);
            double distanceWidth = ApproximateWidth(leg.Distance, height);
            double widestText = Math.Max(bearingWidth, distanceWidth);
            // The leg counts as crowded when it is shorter than its longer text plus one and a
            // half text heights. For example, with height 2.5 and a widest text of 15.5, any leg
            // under 19.25 is stacked.
            bool crowded = len < widestText + height * 1.5;

            // Row stacking is on by default; when it is turned off, a crowded leg falls through to
            // the normal placement.
            if ((layout.Drafting?.AutoQleaderCrowdedLabels ?? true) && crowded)
            {
                double rowGap = height * 3.5;
                var basePoint = new PagePoint(mid.X + nx * rowGap, mid.Y + ny * rowGap);

                // The leader shelf runs rightward when the outward normal points right, or when
                // the normal is near vertical and the leg heads right. Otherwise it runs leftward.
                double side = nx > 0.05 || (Math.Abs(nx) <= 0.05 && ux >= 0) ? 1 : -1;
                double baseWidth = widestText + height * 0.8;
                var elbow = new PagePoint(basePoint.X + side * baseWidth, basePoint.Y);

                var bearingBox = new PageRect(
                    Math.Min(basePoint.X, elbow.X), basePoint.Y - height * 1.25,
                    baseWidth, height * 1.1);
                var bearingAnchor = new PagePoint(
                    (basePoint.X + elbow.X) / 2, basePoint.Y - height * 0.25);

                var distanceAnchor = new PagePoint(
                    (basePoint.X + elbow.X) / 2, basePoint.Y + height * 1.05);
                var distanceBox = new PageRect(
                    Math.Min(basePoint.X, elbow.X), basePoint.Y + height * 0.05,
                    baseWidth, height * 1.1);

                var qleaderLines = new List<(PagePoint, PagePoint)>(2)
                {
                    (mid, basePoint),
                    (basePoint, elbow),
                };

                result.Add((new PlacedAnnotation(leg.Bearing, bearingAnchor, 0,
                    bearingBox, true, false, qleaderLines), PlanFontRole.Bearing));

                result.Add((new PlacedAnnotation(leg.Distance, distanceAnchor, 0,
                    distanceBox, true, false), PlanFontRole.Distance));
            }
            else
            {
                // Degrees and minutes split toward the leg's two ends when
                // the leg can hold them apart; otherwise the whole bearing
                // sits at the midpoint.
                double splitWidth = ApproximateWidth(
                    leg.BearingDegrees + leg.BearingMinutes, height) + height * 4;

                // A bearing with no minutes part is never split.
                if (leg.BearingMinutes.Length > 0 && len > splitWidth)
                {
                    // Readable turned the text a half turn whenever rotation differs from the raw
                    // angle. In that case degrees and minutes swap ends, so the degrees still read
                    // first, on the left.
                    var sides = Math.Abs(rotation - Math.Atan2(-dy, dx)) < 1e-9
                        ? (0.18, 0.82) : (0.82, 0.18);
                    result.Add((Make(leg.BearingDegrees, Anchor(sides.Item1, 1)), PlanFontRole.Bearing));
                    result.Add((Make(leg.BearingMinutes, Anchor(sides.Item2, 1)), PlanFontRole.Bearing));
                }
                else
                {
                    result.Add((Make(leg.Bearing, Anchor(0.5, 1)), PlanFontRole.Bearing));
                }

                result.Add((Make(leg.Distance, Anchor(0.5, -1)), PlanFontRole.Distance));
            }
        }

        return result;
    }

    /// <summary>
    /// Each point's identifier just outside it, along the outward
    /// bisector, trying angles 15 degrees apart up to a right angle
    /// either side, on up to four widening rings, until the
    /// least-conflicted spot is found — preferring the drawing and
    /// steering clear of the boundary, every box supplied through
    /// <paramref name="reserved"/> and each earlier label.
    /// </summary>
    public static IReadOnlyList<PlacedAnnotation> PointLabels(
        PlanLayout layout, PlanSurveyContent survey, IEnumerable<PageRect> reserved)
    {
        return PointLabels(layout, survey, reserved,
            Array.Empty<(PagePoint, PagePoint)>());
    }

    /// <summary>
    /// As above, with a penalty for each candidate box that a line of
    /// <paramref name="lines"/> crosses, so a label moves off an existing
    /// line instead of sitting across it.
    /// </summary>
    public static IReadOnlyList<PlacedAnnotation> PointLabels(
        PlanLayout layout, PlanSurveyContent survey, IEnumerable<PageRect> reserved,
        IReadOnlyList<(PagePoint, PagePoint)> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(survey);
        ArgumentNullException.ThrowIfNull(reserved);

        double height = layout.AnnotationTextHeight;
        var ring = Ring(layout, survey);
        bool polygon = survey.HasBoundary && ring.Length >= 3;

        // The usable reserved boxes, joined by each label as it is placed.
        var placed = reserved.Where(r => r.IsUsable).ToList();
        var result = new List<PlacedAnnotation>();

        for (int i = 0; i < ring.Length; i++)
        {
            string id = survey.Points[i].Id;
            double width = ApproximateWidth(id, height);
            var point = ring[i];
            double outward = OutwardAngle(ring, i, polygon);

            PageRect best = default;
            double bestCost = double.PositiveInfinity;
            bool bestInside = true;

            for (int ringIndex = 0; ringIndex < 4; ringIndex++)
            {
                // The gaps are 2, 3.6, 5.2 and 6.8 for rings 0 to 3. The literal 2 matches
                // PointLabelGap, so changing that constant alone does not move the rings.
                double gap = 2 * (1 + ringIndex * 0.8); // PointLabelGap
                for (int step = 0; step <= 12; step++)
                {
                    // Steps 0,1,2,...,12 map to angles 0, -15°, +15°, -30°, +30° and so on up to
                    // ±90°, so each ring tries straight out along the bisector first and then
                    // widens evenly on both sides. The integer division (step + 1) / 2 pairs each
                    // step with its mirror; step 12 is only the +90° side, so -90° is never tried.
                    double angle = (step + 1) / 2 * (Math.PI / 12)
                        * (step % 2 == 0 ? 1 : -1);
                    double direction = outward + angle;
                    // This is the half-extent of the box along the trial direction. Adding it to
                    // the gap keeps the box's near edge about the gap away from the point. For a
                    // 10 mm wide, 2.5 mm high label straight out horizontally it adds 5, so the
                    // centre sits 7 mm away on the first ring.
                    double along = Math.Abs(Math.Cos(direction)) * width / 2
                        + Math.Abs(Math.Sin(direction)) * height / 2;
                    var centre = new PagePoint(
                        point.X + Math.Cos(direction) * (gap + along),
                        point.Y + Math.Sin(direction) * (gap + along));

                    var box = new PageRect(centre.X - width / 2, centre.Y - height / 2,
                        width, height);

                    bool inside = polygon && TouchesPolygon(ring, box);

                    // The cost weights, lightest first: slant 0.5 per radian, ring 0.7 each, 6 for
                    // leaving the drawing, 10 for each placed box the padded candidate meets, 12
                    // for each line crossing it, and 1000 for touching the polygon. Any overlap
                    // therefore outweighs any angle or ring choice.
                    double cost = Math.Abs(angle) * 0.5
                        + ringIndex * 0.7
                        + placed.Count(r => Padded(box, 0.4).Intersects(r)) * 10
                        + lines.Count(e => PageClip.ClipLine(box, e.Item1, e.Item2).HasValue) * 12
                        + (layout.Drawing.Contains(box) ? 0 : 6)
                        + (inside ? 1000 : 0);

                    if (cost < bestCost)
                    {
                        best = box;
                        bestCost = cost;
                        bestInside = inside;
                    }

                    // Only the straight-out candidate on the first ring can cost less than 0.01,
                    // so this exits the angle sweep only when that first try is completely clear.
                    if (bestCost < 0.01)
                        break;
                }

                // A cost under 10 means no placed box overlaps and no line crosses, so wider rings
                // can only add cost. Below that the search stops at the current ring.
                if (bestCost < 10)
                    break;
            }

            // When even the cheapest candidate touches the polygon, the box is pushed straight
            // along the bisector. It starts 8 mm out and moves in 1.5 mm steps, stopping short of
            // 60 mm. The first step always replaces the box, and the last box is kept even if it
            // still touches.
            if (bestInside && polygon)
            {
                // Every candidate overlaps: step outward along the
                // outward angle until the box clears the polygon.
                double direction = outward;
                for (double extra = 8; extra < 60 && TouchesPolygon(ring, best); extra += 1.5)
                {
                    var centre = new PagePoint(
                        point.X + Math.Cos(direction) * extra,
                        point.Y + Math.Sin(direction) * extra);
                    best = new PageRect(centre.X - width / 2, centre.Y - height / 2, width, height);
                }
            }

            // The box is added before the next point is searched, so later labels pay the overlap
            // cost against it. Labels are placed in ring order, and earlier points win contested
            // space.
            placed.Add(best);

            var qleaders = new List<(PagePoint, PagePoint)>();

            double distance = double.Hypot(best.Centre.X - point.X, best.Centre.Y - point.Y);

            if (layout.Drafting?.AutoQleaderCrowdedLabels ?? true)
            {
                // A leader is drawn only for a label pushed beyond 5 mm or left in conflict.
                // Labels on the near rings with no conflict stand without one.
                if (distance > 5 || bestCost >= 10)
                {
                    // A leader from just beyond the point's cross to the
                    // edge of the label's box.
                    double dx = best.Centre.X - point.X, dy = best.Centre.Y - point.Y;
                    double length = double.Hypot(dx, dy);

                    if (length > 1e-6)
                    {
                        double lx = dx / length, ly = dy / length;
                        var lineFrom = new PagePoint(
                            point.X + lx * CrossArm, point.Y + ly * CrossArm);
                        // The leader ends short of the box centre by half the width along x and
                        // half the height along y, which puts it near the box edge facing the
                        // point.
                        var lineTo = new PagePoint(
                            best.Centre.X - lx * (width / 2),
                            best.Centre.Y - ly * (height / 2));
                        qleaders.Add((lineFrom, lineTo));
                    }
                }
            }

            // The anchor is the box's left edge, just above its bottom, so the renderer writes
            // from the baseline. The flag bestCost >= 10 records that the label was placed despite
            // a conflict.
            result.Add(new PlacedAnnotation(id,
                new PagePoint(best.X, best.Bottom - height * 0.18), 0, best,
                false, bestCost >= 10, qleaders));
        }

        return result;
    }

    /// <summary>
    /// The coordinate tie from the reference point to its coordinate
    /// text, with nothing to avoid beyond the plan itself.
    /// </summary>
    public static CoordinateTieGeometry? CoordinateTie(
        PlanLayout layout, PlanSurveyContent survey)
    {
        return CoordinateTie(layout, survey, Array.Empty<PageRect>());
    }

    /// <summary>
    /// The coordinate tie from the reference point to its coordinate
    /// text. The drafting's tie style picks the candidates — rays along
    /// the reference point's own row to either drawing edge, or rays at
    /// fixed bearings and four reaches — and the one with the least
    /// additive cost wins: the text stays inside the drawing and off the
    /// key plan and the property, and the rays stay clear of the
    /// property, the drawn features and <paramref name="avoid"/>. The
    /// two-axis style is laid out separately.
    /// </summary>
    public static CoordinateTieGeometry? CoordinateTie(PlanLayout layout, PlanSurveyContent survey,
        IReadOnlyList<PageRect> avoid)
    {
        ArgumentNullException.ThrowIfNull(avoid);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(survey);

        var ring = Ring(layout, survey);

        if (ring.Length == 0)
            return null;

        // An out-of-range reference index is clamped to the first or last point rather than
        // rejected.
        int referenceIndex = Math.Clamp(
            layout.Drafting?.ReferencePointIndex ?? 0, 0, ring.Length - 1);

        var origin = ring[referenceIndex];

        bool polygon = survey.HasBoundary && ring.Length >= 3;
        var box = layout.Drawing;
        var keyPlan = layout.KeyPlan;
        // The tie text is at least 2 mm high. Its width is sized on a fixed template string, so
        // every tie box is the same size whatever the actual coordinates.
        double height = Math.Max(layout.AnnotationTextHeight * 1.25, 2);
        double width = ApproximateWidth("0000000.000mN", height);

        // A two-row caption box beside a point, and its text anchor.
        (PageRect box, PagePoint anchor) Caption(double x, double y, bool leftwards)
        {
            double captionLeft = leftwards ? x - width : x;
            return (new PageRect(captionLeft, y - height * 1.25, width, height * 2.6),
                new PagePoint(captionLeft, y - height * 0.25));
        }

        double stand = LeaderStandOff(layout);

        // The boundary edges first, then every drawn feature's segments.
        var edges = new List<(PagePoint, PagePoint)>();
        // Boundary edges come first on purpose: later code uses Take(ring.Length) to get the
        // boundary and Skip(ring.Length) to get the drawn features.
        if (polygon)
            for (int i = 0; i < ring.Length; i++)
                edges.Add((ring[i], ring[(i + 1) % ring.Length]));

        foreach (var feature in survey.Features)
        {
            var points = feature.Points.Select(p => layout.Projection.ToPage(p)).ToArray();
            for (int i = 0; i + 1 < points.Length; i++)
                edges.Add((points[i], points[i + 1]));
        }

        var style = layout.Drafting?.CoordinateTieStyle ?? CoordinateTieStyle.Angled;

        if (style == CoordinateTieStyle.TwoAxis)
            return TwoAxisTie(layout, survey, origin, ring, polygon, edges, avoid, height, width, stand);

        var candidates = new List<(PageRect box, (PagePoint, PagePoint)[] rays, PagePoint anchor, double cost)>();

        if (style is CoordinateTieStyle.Reference or CoordinateTieStyle.Margin)
        {
            double row = origin.Y;
            var westStand = new PagePoint(origin.X - stand, row);
            var eastStand = new PagePoint(origin.X + stand, row);
            var westEdge = new PagePoint(box.X + 1, row);
            var eastEdge = new PagePoint(box.Right - 1, row);

            foreach (bool west in new[] { true, false })
            {
                var (captionBox, anchor) = west
                    ? Caption(westEdge.X + 1, row, false)
                    : Caption(eastEdge.X - 1, row, true);

                var rays = style == CoordinateTieStyle.Reference
                    ? new[] { (westEdge, westStand), (eastStand, eastEdge) }
                    : west
                        ? new[] { (westEdge, westStand) }
                        : new[] { (eastStand, eastEdge) };

                // West is preferred by a small 0.05, so equal-cost sides always resolve the same
                // way.
                candidates.Add((captionBox, rays, anchor, west ? 0 : 0.05));
            }
        }
        else
        {
            double[] bearings = style == CoordinateTieStyle.Horizontal
                ? new double[] { 180, 0 }
                : style is CoordinateTieStyle.TwoSegment or CoordinateTieStyle.Stacked
                    ? new double[] { 135, 225, 45, 315 }
                    : new double[] { 135, 225, 45, 315, 180, 0, 90, 270 };

            for (int bearingIndex = 0; bearingIndex < bearings.Length; bearingIndex++)
            {
                double radians = bearings[bearingIndex] * Math.PI / 180;
                double cx = Math.Cos(radians), cy = Math.Sin(radians);
                bool leftwards = cx < -0.1;

                foreach (double reach in new[] { stand + 8, stand + 14, stand + 22, stand + 32 })
                {
                    var end = new PagePoint(origin.X + cx * reach, origin.Y + cy * reach);
                    var start = new PagePoint(origin.X + cx * stand, origin.Y + cy * stand);
                    // Shorter reaches are preferred at 0.2 per millimetre. The bearing order
                    // breaks ties at 0.05 per place, so earlier diagonals win.
                    double cost = reach * 0.2 + bearingIndex * 0.05;

                    switch (style)
                    {
                        case CoordinateTieStyle.TwoSegment:
                        {
                            var elbow = new PagePoint(end.X + (leftwards ? -6 : 6), end.Y);
                            var (segmentBox, segmentAnchor) = Caption(elbow.X, elbow.Y, leftwards);
                            var underlineEnd = new PagePoint(leftwards ? segmentBox.X : segmentBox.Right, elbow.Y);
                            candidates.Add((segmentBox,
                                new[] { (elbow, underlineEnd), (start, end), (end, elbow) },
                                segmentAnchor, cost));
                            continue;
                        }
                        case CoordinateTieStyle.Stacked:
                        {
                            double stackLeft = leftwards ? end.X - width : end.X;
                            double stackTop = cy > 0 ? end.Y : end.Y - height * 2.6;
                            var stackBox = new PageRect(stackLeft, stackTop, width, height * 2.6);
                            candidates.Add((stackBox, new[] { (end, start) },
                                new PagePoint(stackLeft, stackTop + height * 1.05), cost));
                            continue;
                        }
                    }

                    double captionX = leftwards ? end.X - width : cx > 0.1 ? end.X : end.X - width / 2;
                    var (captionBox, anchor) = Caption(captionX, end.Y, false);
                    candidates.Add((captionBox,
                        new[] { (new PagePoint(captionX, end.Y), new PagePoint(captionX + width, end.Y)), (end, start) },
                        anchor, cost));
                }
            }
        }

        (double cost, int index)? chosen = null;

        for (int index = 0; index < candidates.Count; index++)
        {
            var (captionBox, rays, _, cost) = candidates[index];

            if (!box.Contains(captionBox))
                cost += 1000;

            if (keyPlan.IsUsable && keyPlan.Intersects(captionBox))
                cost += 1000;

            if (polygon)
            {
                // Only boundary edges, taken from the front of the list, are tested against the
                // caption here; feature edges are charged at 40 each further down.
                if (ring.Any(p => captionBox.Contains(p)) || Inside(ring, captionBox.Centre)
                    || edges.Take(ring.Length).Any(e => PageClip.ClipLine(captionBox, e.Item1, e.Item2).HasValue))
                    cost += 500;
            }

            foreach (var (start, end) in rays)
            {
                // The caption's own underline is exempt.
                bool underline = Math.Abs(start.Y - end.Y) < 1e-9
                    && Math.Abs(start.Y - (captionBox.Y + height * 1.25)) < 1e-9
                    && Math.Min(start.X, end.X) >= captionBox.X - 1e-6
                    && Math.Max(start.X, end.X) <= captionBox.Right + 1e-6;

                if (underline)
                    continue;

                if (polygon)
                {
                    if (Inside(ring, end)
                        || Inside(ring, new PagePoint((start.X + end.X) / 2, (start.Y + end.Y) / 2)))
                        cost += 800;
                }

                cost += edges.Count(e => SegmentsCross(e.Item1, e.Item2, start, end)) * 200;
                cost += avoid.Count(r => PageClip.ClipLine(r, start, end).HasValue) * 30;
            }

            cost += edges.Skip(polygon ? ring.Length : 0)
                .Count(e => PageClip.ClipLine(captionBox, e.Item1, e.Item2).HasValue) * 40;
            cost += avoid.Count(r => r.Intersects(captionBox)) * 50;

            if (chosen is null || cost < chosen.Value.cost)
                chosen = (cost, index);
        }

        // There is always at least one candidate: two for the edge styles and at least eight for
        // the bearing styles. So chosen is never null here.
        var (_, chosenRays, chosenAnchor, _) = candidates[chosen!.Value.index];

        return new CoordinateTieGeometry(origin, chosenRays, chosenAnchor, 0, false);
    }

    /// <summary>
    /// The two-axis tie: a horizontal leg from the reference point to an
    /// elbow and a vertical leg above or below it, each carrying its own
    /// text box, chosen by the least cost over steps, directions and text
    /// sides.
    /// </summary>
    private static CoordinateTieGeometry? TwoAxisTie(
        PlanLayout layout, PlanSurveyContent survey, PagePoint origin, PagePoint[] ring,
        bool polygon, List<(PagePoint, PagePoint)> edges,
        IReadOnlyList<PageRect> avoid, double height, double width, double stand)
    {
        var box = layout.Drawing;
        var keyPlan = layout.KeyPlan;

        var drafting = layout.Drafting;
        bool alignArrow = drafting is not null && drafting.AlignNorthArrowWithReference
            && layout.Template.NorthArrow == NorthArrowPlacement.TopCentre;
        var arrow = alignArrow ? NorthArrow(layout, survey) : PageRect.Empty;

        // Without an aligned north arrow, the rise's top sits at least 6 mm, or two text heights,
        // above the stand-off. Either way it is kept at least 1 mm above the stand-off.
        double northRow = alignArrow ? arrow.Bottom + 1 : origin.Y - stand - Math.Max(6, height * 2);
        northRow = Math.Min(northRow, origin.Y - stand - 1);
        double margin = height * 0.6;

        var boundary = polygon ? edges.Take(ring.Length).ToList() : new List<(PagePoint, PagePoint)>();
        var drawn = edges.Skip(polygon ? ring.Length : 0).ToList();

        bool Crosses(PagePoint from, PagePoint to)
        {
            if (!polygon)
                return false;

            if (boundary.Any(e => SegmentsCross(e.Item1, e.Item2, from, to)))
                return true;

            // Eight interior samples, one ninth apart, catch a leg that lies wholly inside the
            // polygon without crossing an edge.
            for (int k = 1; k <= 8; k++)
            {
                double t = k / 9.0;
                if (Inside(ring, new PagePoint(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t)))
                    return true;
            }

            return false;
        }

        bool ForeignCollision(PageRect target) =>
            polygon && (ring.Any(p => target.Contains(p)) || Inside(ring, target.Centre)
                || boundary.Any(e => PageClip.ClipLine(target, e.Item1, e.Item2).HasValue));

        // Each step lengthens the legs and adds its rise to the cost; run
        // zero reaches to the drawing edge.
        var horizontal = new (double run, double rise)[]
        {
            (0, 0), (1, 3), (1.5, 3.5), (2.2, 4),
        };

        (double cost, CoordinateTieGeometry tie)? best = null;

        foreach (var (run, rise) in horizontal)
        foreach (int east in new[] { 1, -1 })
        foreach (int north in new[] { 1, -1 })
        foreach (int spare in new[] { 1, -1 })
        {
            // Run 0 reaches the drawing edge less the margin. Other runs give fixed lengths that
            // grow with the run.
            double horizontalLength = run == 0
                ? (east > 0 ? box.Right - origin.X : origin.X - box.X) - margin
                : stand + width + height * 1.5 * run;

            // A leg shorter than the stand-off plus the text width plus one height cannot carry
            // its text, so that candidate is dropped.
            if (horizontalLength < stand + width + height)
                continue;

            var elbow = new PagePoint(origin.X + east * horizontalLength, origin.Y);
            double upper = alignArrow ? northRow : north < 0 ? box.Y + margin : northRow;
            var riseLeg = (Start: new PagePoint(origin.X, origin.Y - stand), End: new PagePoint(origin.X, upper));

            bool riseClear = !Crosses(riseLeg.Start, riseLeg.End)
                && (!keyPlan.IsUsable || !PageClip.ClipLine(keyPlan, riseLeg.Start, riseLeg.End).HasValue);

            // A rise in the other direction that is not clear is dropped. The default direction
            // keeps going without its rise instead.
            if (north < 0 && !riseClear)
                continue;

            var segments = new List<(PagePoint, PagePoint)>
            {
                (new PagePoint(origin.X + east * stand, origin.Y), elbow),
            };
            if (riseClear)
                segments.Insert(0, riseLeg);

            double eastBase = spare > 0 ? origin.X + height * 1.3 : origin.X - height * 0.3;
            double northCapX = spare > 0 ? origin.X + height * 0.3 : origin.X - height * 1.3;

            bool elevatedCap = false;
            PageRect? spread = null;

            PagePoint cap;

            if (north > 0)
            {
                double available = run == 0
                    ? box.Bottom - origin.Y - margin
                    : stand + width + height * 1.2 * run;

                if (available < stand + width + height)
                {
                    // A cramped leg is kept only at the drawing-edge reach, and only with room for
                    // the stand-off plus two and a half heights. Its text then lies level as an
                    // elevated cap, at a cost of 1.
                    if (run != 0 || available < stand + height * 2.5)
                        continue;

                    elevatedCap = true;
                }

                var top = new PagePoint(origin.X, origin.Y + available);
                segments.Add((new PagePoint(origin.X, origin.Y + stand), top));

                cap = elevatedCap
                    ? new PagePoint(spare > 0 ? origin.X + height * 0.4 : origin.X - height * 0.4 - width, top.Y - height * 0.3)
                    : new PagePoint(eastBase, top.Y - height * 0.3);

                if (elevatedCap)
                    spread = new PageRect(cap.X, cap.Y - height, width, height * 1.3);
            }
            else
            {
                double available = origin.Y - stand - upper;

                if (available < width + height)
                    continue;

                cap = new PagePoint(eastBase, upper + height * 0.3 + width);
            }

            var northCap = spread ?? new PageRect(northCapX, cap.Y - width, height, width);

            var eastAnchor = east > 0
                ? new PagePoint(elbow.X - width - height * 0.3, origin.Y - height * 0.3)
                : new PagePoint(elbow.X + height * 0.3, origin.Y - height * 0.3);
            var eastBox = new PageRect(eastAnchor.X, eastAnchor.Y - height, width, height * 1.3);

            // Preferences: east over west by 0.2, the primary direction over the other by 0.6,
            // primary spare side by 0.1. Hard conflicts add 1,000,000, so a tie with any conflict
            // loses to any tie without one.
            double cost = rise
                + (east > 0 ? 0 : 0.2)
                + (north > 0 ? 0 : 0.6)
                + (spare > 0 ? 0 : 0.1)
                + (elevatedCap ? 1 : 0);

            foreach (var textBox in new[] { eastBox, northCap })
            {
                cost += box.Contains(textBox) ? 0 : 1_000_000;
                cost += keyPlan.IsUsable && keyPlan.Intersects(textBox) ? 1_000_000 : 0;
                cost += ForeignCollision(textBox)
                    ? 1_000_000 : 0;
                cost += arrow.IsUsable && arrow.Intersects(textBox) ? 400 : 0;
                cost += drawn.Count(e => PageClip.ClipLine(textBox, e.Item1, e.Item2).HasValue) * 40.0;
                cost += avoid.Count(r => r.Intersects(textBox)) * 50.0;
            }

            foreach (var (start, end) in segments)
            {
                cost += Crosses(start, end) ? 1_000_000 : 0;
                cost += (keyPlan.IsUsable && PageClip.ClipLine(keyPlan, start, end).HasValue ? 1_000_000 : 0);
                cost += drawn.Count(e => SegmentsCross(e.Item1, e.Item2, start, end)) * 60.0;
                cost += avoid.Count(r => PageClip.ClipLine(r, start, end).HasValue) * 30.0;
            }

            if (best is null || cost < best.Value.cost)
                best = (cost, new CoordinateTieGeometry(origin, [.. segments], eastAnchor, 0, false)
                {
                    EastingAnchor = cap,
                    EastingBox = northCap,
                    EastingLevel = elevatedCap,
                });
        }

        // When every candidate was dropped, the tie has no rays and its anchor is the reference
        // point itself.
        return best?.tie ?? new CoordinateTieGeometry(origin,
            Array.Empty<(PagePoint, PagePoint)>(), origin, 0, false);
    }

    /// <summary>
    /// The distance the tie's rays stand off from the reference point:
    /// half the beacon's diagonal, plus the drafting's leader gap
    /// (3 mm unless set).
    /// </summary>
    public static double LeaderStandOff(PlanLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        double gap = Math.Max(0, layout.Drafting?.CoordinateLeaderGapMillimetres ?? PlanDrafting.DefaultCoordinateLeaderGap);
        // With the 2.4 mm beacon and the default 3 mm gap, the stand-off is about 1.70 + 3 = 4.70
        // mm. A negative gap counts as 0.
        return BeaconSideMillimetres * Math.Sqrt(2) / 2 + gap;
    }

    /// <summary>
    /// The top centre of the north arrow's box.
    /// </summary>
    public static PagePoint NorthArrowAnchor(PlanLayout layout, PlanSurveyContent survey)
    {
        var arrow = NorthArrow(layout, survey);
        return new PagePoint(arrow.Centre.X, arrow.Y);
    }

    /// <summary>
    /// Even-odd point-in-polygon over a page-space coordinate ring: the
    /// result toggles on every edge a ray from the point crosses. No
    /// tolerance.
    /// </summary>
    public static bool Inside(IReadOnlyList<PagePoint> ring, PagePoint p)
    {
        ArgumentNullException.ThrowIfNull(ring);
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            // A vertex exactly at the ray's height counts as above on one side only, so a ray
            // through a vertex toggles once, not twice.
            if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y)
                && p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Whether a box meets or overlaps the drawn polygon — a vertex
    /// inside the box, an edge crossing it, or its centre inside the
    /// polygon. Edges whose extent misses the box are skipped.
    /// </summary>
    public static bool TouchesPolygon(IReadOnlyList<PagePoint> ring, PageRect box)
    {
        ArgumentNullException.ThrowIfNull(ring);

        for (int i = 0; i < ring.Count; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Count];

            // This bounding-box test is only a shortcut; the clip below decides.
            if (Math.Max(a.X, b.X) < box.X || Math.Min(a.X, b.X) > box.Right
                || Math.Max(a.Y, b.Y) < box.Y || Math.Min(a.Y, b.Y) > box.Bottom)
                continue;

            if (box.Contains(a) || PageClip.ClipLine(box, a, b) is not null)
                return true;
        }

        // A box wholly inside the polygon meets no vertex and no edge, so the centre test catches
        // it.
        return Inside(ring, box.Centre);
    }

    /// <summary>
    /// Whether a ray from the vertex at <paramref name="index"/> stays
    /// outside the polygon: a probe a little along it must be outside,
    /// and it may cross no edge other than the two meeting at the vertex.
    /// </summary>
    private static bool RayIsOutside(PagePoint[] ring, int index, PagePoint from, PagePoint to)
    {
        double length = double.Hypot(to.X - from.X, to.Y - from.Y);

        if (length < 1e-9)
            return false;

        double ux = (to.X - from.X) / length, uy = (to.Y - from.Y) / length;

        // The crossing test starts just past the vertex.
        const double probe = 0.05;
        // The inside probe is 0.3 along the ray, further out than the crossing start at 0.05. This
        // keeps rounding at the vertex from deciding the test.
        if (Inside(ring, new PagePoint(from.X + ux * 0.3, from.Y + uy * 0.3)))
            return false;

        var start = new PagePoint(from.X + ux * probe, from.Y + uy * probe);

        for (int j = 0; j < ring.Length; j++)
        {
            int next = (j + 1) % ring.Length;

            if (j != index && next != index &&
                SegmentsCross(start, to, ring[j], ring[next]))
                return false;
        }

        return true;
    }

    private static bool SegmentsCross(PagePoint a, PagePoint b, PagePoint c, PagePoint d)
    {
        static double Cross(PagePoint o, PagePoint p, PagePoint q) =>
            (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);

        double d1 = Cross(c, d, a), d2 = Cross(c, d, b);
        double d3 = Cross(a, b, c), d4 = Cross(a, b, d);

        // Strict signs mean touching or collinear segments do not count as crossing.
        return d1 > 0 != d2 > 0 && d3 > 0 != d4 > 0;
    }

    /// <summary>
    /// The direction away from a vertex, bisecting the angle between its
    /// two legs, turned to face outward when a probe half a unit along it
    /// lands inside the polygon.
    /// </summary>
    private static double OutwardAngle(PagePoint[] ring, int i, bool polygon)
    {
        // With fewer than two points there is no leg; the label falls back to the diagonal up and
        // to the right on the page.
        if (ring.Length < 2)
            return -Math.PI / 4;

        var point = ring[i];
        var prev = ring[(i - 1 + ring.Length) % ring.Length];
        var next = ring[(i + 1) % ring.Length];

        var (ux1, uy1) = Unit(prev.X - point.X, prev.Y - point.Y);
        var (ux2, uy2) = Unit(next.X - point.X, next.Y - point.Y);
        var (ox, oy) = Unit(-(ux1 + ux2), -(uy1 + uy2));

        // When the two legs run straight through the point, the bisector vanishes, and the normal
        // of the next leg is used instead.
        if (double.Hypot(ox, oy) < 1e-9)
            (ox, oy) = Unit(-uy2, ux2);

        if (polygon && Inside(ring, new PagePoint(point.X + ox * 0.5, point.Y + oy * 0.5)))
            (ox, oy) = (-ox, -oy);

        return Math.Atan2(oy, ox);
    }

    private static (double, double) Unit(double x, double y)
    {
        double length = double.Hypot(x, y);
        return length < 1e-12 ? (0, 0) : (x / length, y / length);
    }

    /// <summary>
    /// A chart's labels are always readable — a rotation that would put
    /// the text upside-down is turned by a half turn.
    /// </summary>
    private static double Readable(double rotation)
    {
        // Rotations beyond a quarter turn either way are folded back, so text never reads
        // upside-down.
        if (rotation > Math.PI / 2) rotation -= Math.PI;
        if (rotation < -Math.PI / 2) rotation += Math.PI;

        return rotation;
    }

    /// <summary>
    /// The extent, in page space, of a rectangular box of the given size
    /// and rotation, centred on the given point.
    /// </summary>
    private static PageRect RotatedBox(PagePoint centreBaseline, double w, double h, double rotation)
    {
        double cosRotation = Math.Abs(Math.Cos(rotation)), sinRotation = Math.Abs(Math.Sin(rotation));
        // This gives the axis-aligned extent of the rotated box. For example, a 10 by 2 box at 30°
        // covers about 9.66 by 6.73.
        double extentW = w * cosRotation + h * sinRotation;
        double extentH = w * sinRotation + h * cosRotation;

        return new PageRect(
            centreBaseline.X - extentW / 2, centreBaseline.Y - extentH / 2,
            extentW, extentH);
    }

    private static PageRect Padded(PageRect r, double p) =>
        new(r.X - p, r.Y - p, r.Width + 2 * p, r.Height + 2 * p);
}
