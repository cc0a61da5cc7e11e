using DalveDex.Geometry;

namespace DalveDex.Layout;

/// <summary>
/// One name on the sheet: what it says, the point it reads from, how far it leans, and the
/// rectangle it occupies, all in page space.
/// </summary>
public sealed record RoadLabel(
    string Text,
    PagePoint Anchor,
    double RotationRadians,
    PageRect Box,
    double Fraction);

/// <summary>
/// Placement of a road's own name, along its centreline. Pure: it reads the layout and the composed
/// annotations and returns where each name sits and how it leans — it draws nothing, and keeps the
/// text level on the sheet, within 90° of east on the page.
/// </summary>
public static class RoadLayout
{
    /// <summary>
    /// Where every feature name goes, against the annotations the plan composes.
    /// The result pairs each feature with where its text sits — features without a name, or with
    /// nowhere to place it, are absent, so this list is exactly what the renderer draws.
    /// </summary>
    public static IReadOnlyList<(PlanFeature Feature, RoadLabel Label)> Labels(
        PlanLayout layout,
        PlanSurveyContent survey,
        string? headerStreet)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(survey);

        // Names are placed after the composed annotations, so leg and parcel labels keep their
        // positions and road names move around them.
        var plan = PlanAnnotationLayout.Compose(layout, survey);
        var reserved = new List<PageRect>();
        reserved.AddRange(plan.Legs.Select(l => l.Item1.Box));
        reserved.AddRange(plan.Labels.Select(l => l.Box));

        var parcel = PlanAnnotationLayout.Ring(layout, survey);
        var rows = new List<(PlanFeature, RoadLabel)>();
        foreach (var feature in survey.Features)
        {
            // Casing is applied before the blank check, so a name that cases to whitespace is
            // skipped.
            var text = layout.Cased(feature.DisplayName(headerStreet));
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            var label = Place(layout, feature, text, parcel, reserved);
            if (label is null)
            {
                continue;
            }

            rows.Add((feature, label));

            // A later name is placed clear of every earlier one — a pair of crossing roads must not
            // print one name through the other's.
            reserved.Add(label.Box);
        }

        return rows;
    }

    /// <summary>
    /// Where one name sits. It walks along the feature, starting at its label position and
    /// alternating outward by 5% of the line's own length, and takes the first point whose text
    /// stays inside the drawing, clear of the parcel and of every reserved box. A crowded sheet
    /// falls back to the first station found, so the name still reads from its road — a clash
    /// on the printed sheet says less about the survey than a name missing from it.
    ///
    /// Upside-down text is never produced: the line's angle is folded into [-90°, 90°] before use.
    /// </summary>
    public static RoadLabel? Place(
        PlanLayout layout,
        PlanFeature feature,
        string text,
        IReadOnlyList<PagePoint> parcel,
        IReadOnlyList<PageRect> reserved)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(feature);
        ArgumentNullException.ThrowIfNull(parcel);
        ArgumentNullException.ThrowIfNull(reserved);

        var line = feature.IsRoad ? feature.Centreline : feature.ReferenceLine;
        var pts = line.Select(layout.Projection.ToPage).ToArray();
        var height = layout.AnnotationTextHeight;
        var width = PlanAnnotationLayout.ApproximateWidth(text, height);

        // A single point cannot give a direction, so the name is level and centred above the
        // point, and is dropped if the point lies outside the drawing.
        if (pts.Length == 1)
        {
            var box = new PageRect(pts[0].X - (width / 2.0), pts[0].Y - height, width, height);
            return layout.Drawing.Contains(pts[0]) ? new(text, pts[0], 0.0, box, 0.5) : null;
        }

        // A reference line of three or more points is labelled level at its vertex average.
        if (!feature.IsRoad && pts.Length >= 3)
        {
            // Unlike roads, this level label is returned without checking the drawing, parcel or
            // reserved boxes.
            var centroid = new PagePoint(pts.Average(p => p.X), pts.Average(p => p.Y));
            return new(text, centroid, 0.0, new(centroid.X - (width / 2.0), centroid.Y - height, width, height), 0.5);
        }

        double total = 0.0;
        for (int i = 0; i + 1 < pts.Length; i++)
        {
            total += Distance(pts[i], pts[i + 1]);
        }

        // A line whose points all coincide has no length to walk along, so it gets no name.
        if (total <= 0.0)
        {
            return null;
        }

        // The anchor is kept inside 5%–95% so the name does not sit on a line end.
        var anchor = Math.Clamp(feature.LabelPosition, 0.05, 0.95);
        RoadLabel? fallback = null;
        const int CandidateCount = 18;
        // Nineteen stations reach nine steps each way, up to 45% of the line's length from the
        // anchor.
        for (int k = 0; k <= CandidateCount; k++)
        {
            // 0, -5%, +5%, -10%, ... of the line's own length; stations outside 5%–95% are skipped.
            var offset = ((k + 1) / 2) * 0.05 * (k % 2 == 0 ? 1.0 : -1.0);
            var fraction = anchor + offset;
            if (fraction is < 0.05 or > 0.95)
            {
                continue;
            }

            var candidate = At(fraction, total, pts, height, text, width);
            if (candidate is null)
            {
                continue;
            }

            // The fallback is the anchor station when it is in range, otherwise the nearest
            // station walked.
            fallback ??= candidate;

            var inside = layout.Drawing.Contains(candidate.Box);
            // The parcel test applies only to a real polygon of three or more points; either the
            // anchor inside it or the box touching it counts as over it.
            var overParcel = parcel.Count >= 3 && (PlanAnnotationLayout.Inside(parcel, candidate.Anchor) ||
                PlanAnnotationLayout.TouchesPolygon(parcel, candidate.Box));
            var clear = !reserved.Any(r => r.Intersects(candidate.Box));
            if (inside && !overParcel && clear)
            {
                return candidate;
            }
        }

        // No candidate clears every obstacle: the first one found still shows the name on its road.
        return fallback;
    }

    private static double Distance(PagePoint a,PagePoint b)=>double.Hypot(b.X-a.X,b.Y-a.Y);

    /// <summary>
    /// Folds an angle in radians into [-90°, 90°], so text drawn along it never reads upside down.
    /// </summary>
    private static double Readable(double r)
    {
        // Turning by half a turn keeps the same line but flips reading direction, so the text
        // stays level-ish: 135° becomes -45°.
        if (r>Math.PI/2.0)return r-Math.PI;
        return r<-Math.PI/2.0?r+Math.PI:r;
    }

    private static PageRect RotatedBox(PagePoint centre,double width,double height,double rotation)
    {
        var sin=Math.Abs(Math.Sin(rotation));
        var cos=Math.Abs(Math.Cos(rotation));
        // These are the sides of the axis-aligned box around the rotated text; a 40×4 mm name at
        // 90° needs a 4×40 mm box.
        var boundWidth=width*cos+height*sin;
        var boundHeight=width*sin+height*cos;
        return new(centre.X-(boundWidth/2.0),centre.Y-(boundHeight/2.0),boundWidth,boundHeight);
    }

    private static RoadLabel? At(double fraction,double total,PagePoint[] pts,double height,string text,double width)
    {
        var target=total*fraction;
        var done=0.0;
        const double lift=0.4;
        for(int i=0;i+1<pts.Length;i++)
        {
            var segment=Distance(pts[i],pts[i+1]);
            // The last segment always takes the station, so rounding that leaves the target just
            // past the total still yields a point.
            if(done+segment>=target||i+2==pts.Length)
            {
                // A zero-length segment gives the segment start rather than dividing by zero.
                var t=segment>0.0?Math.Clamp((target-done)/segment,0.0,1.0):0.0;
                var start=pts[i];
                var end=pts[i+1];
                // Page Y grows downward, so the Y difference is negated to give an angle
                // counter-clockwise from east.
                var rotation=Readable(Math.Atan2(-(end.Y-start.Y),end.X-start.X));
                var point=new PagePoint(start.X+(end.X-start.X)*t,start.Y+(end.Y-start.Y)*t);
                // The baseline is set 0.4 text heights below the centreline, on the text's own down
                // side, so the name is centred on the road rather than sitting on its line; the box
                // stays centred on the line point.
                var anchor=new PagePoint(point.X+Math.Sin(rotation)*height*lift,point.Y+Math.Cos(rotation)*height*lift);
                return new(text,anchor,rotation,RotatedBox(point,width,height,rotation),fraction);
            }
            done+=segment;
        }
        return null;
    }
}
