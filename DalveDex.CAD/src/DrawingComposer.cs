/*
 * Turns a survey boundary, or a bare set of survey points, into CAD entities on fixed layers and
 * appends them to a drawing with a single AddRange call. Compose adds the boundary polygon, then a
 * marker and an upper-right label for each point, and can also add one bearing-and-distance label
 * per leg. ComposePoints adds only the markers and labels. Leg labels take their display precision
 * from the injected policy, sit at the leg midpoint, and are turned along the leg but kept within
 * ±90° so the text never reads upside down.
 */
using System.Globalization;
using DalveDex.Core.Precision;
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.CAD;

public sealed class DrawingComposer
{
    /// <summary>
    /// Read only by BuildLegLabel, which uses its Display-scope rule for the decimal places of
    /// distances and the seconds of bearings.
    /// </summary>
    private readonly PrecisionPolicy precision;

    public DrawingComposer(PrecisionPolicy precision)
    {
        this.precision = precision;
    }

    public void Compose(CadDrawing drawing, SurveyBoundary boundary, bool annotateLegs = true)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(boundary);
        // The polygon goes first, so it comes ahead of the point and label entities in the
        // drawing's order.
        var entities = new List<CadEntity> { new CadPolygon("BOUNDARY", boundary.Coordinates) };
        foreach (var point in boundary.Points)
        {
            entities.Add(new CadPoint("POINTS", point.Position, point.Id));
            entities.Add(new CadText("LABELS", point.Position, point.Id, LabelAlignment.UpperRight, 0.0));
        }
        if (annotateLegs)
        {
            foreach (var leg in boundary.Legs())
            {
                entities.Add(BuildLegLabel(leg));
            }
        }
        // Entities are gathered first and added at the end, so the drawing is left untouched if
        // building any entity throws.
        drawing.AddRange(entities);
    }

    /// <summary>
    /// Static because it needs no precision policy. Only the marker layer can be chosen; the labels
    /// always go to the LABELS layer.
    /// </summary>
    public static void ComposePoints(CadDrawing drawing, IEnumerable<SurveyPoint> points, string layerName = "POINTS")
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(points);
        var entities = new List<CadEntity>();
        foreach (var point in points)
        {
            entities.Add(new CadPoint(layerName, point.Position, point.Id));
            entities.Add(new CadText("LABELS", point.Position, point.Id, LabelAlignment.UpperRight, 0.0));
        }
        drawing.AddRange(entities);
    }

    private CadText BuildLegLabel(BoundaryLeg leg)
    {
        var rule = precision.For(PrecisionScope.Display);
        var midpoint = new Coordinate(
            (leg.From.Position.Easting + leg.To.Position.Easting) / 2.0,
            (leg.From.Position.Northing + leg.To.Position.Northing) / 2.0);
        // The decimal places come from the rule; for example, Distances = 2 gives "F2", so 123.456
        // becomes "123.46" with the current culture's decimal separator.
        var distance = leg.Distance.Metres.ToString($"F{rule.Distances}", CultureInfo.CurrentCulture);
        var content = BearingFormatter.ToDms(leg.Bearing, rule.BearingSeconds, CultureInfo.CurrentCulture) + "   " + distance + " m";
        // Atan2 gives the leg direction in (-π, π]. Angles beyond ±π/2 are turned by π so the
        // label still reads left to right: a leg running due west (π) becomes 0.
        var angle = Math.Atan2(
            leg.To.Position.Northing - leg.From.Position.Northing,
            leg.To.Position.Easting - leg.From.Position.Easting);
        if (angle > Math.PI / 2)
        {
            angle -= Math.PI;
        }
        else if (angle < -Math.PI / 2)
        {
            angle += Math.PI;
        }
        return new CadText("DIMENSIONS", midpoint, content, LabelAlignment.Above, angle);
    }
}
