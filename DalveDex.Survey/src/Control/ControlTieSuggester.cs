using DalveDex.Geometry;

namespace DalveDex.Survey.Control;

/// <summary>
/// One possible tie between a control station and an observed survey point, with how close it is.
/// </summary>
/// <param name="Tie">The tie that would be added if confirmed.</param>
/// <param name="Distance">The distance between the two points.</param>
/// <param name="Bearing">The bearing from the control station to the survey point.</param>
public sealed record TieSuggestion(ControlTie Tie, Distance Distance, Bearing Bearing);

/// <summary>
/// Suggests ties between control stations and survey points that are close together but not yet
/// linked.
/// </summary>
/// <remarks>
/// A control station is often placed near a point that was also observed during the survey.
/// Joining the two fixes both ends of that line and makes the whole adjustment stiffer.
///
/// The suggester only proposes; the user confirms each one.
/// </remarks>
public static class ControlTieSuggester
{
    /// <summary>
    /// Finds, for each control station, the nearest survey point, where one exists, and returns
    /// the pairing if it is within the given distance and not already tied.
    /// </summary>
    /// <param name="network">The project's control network.</param>
    /// <param name="surveyPoints">The project's survey points.</param>
    /// <param name="maximumDistance">The largest separation worth suggesting.</param>
    /// <returns>
    /// The suggestions, closest first so the most obvious ties are reviewed first. Empty when
    /// nothing qualifies.
    /// </returns>
    public static IReadOnlyList<TieSuggestion> Suggest(
        ControlNetwork network,
        IReadOnlyList<SurveyPoint> surveyPoints,
        Distance? maximumDistance = null)
    {
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(surveyPoints);

        var suggestions = new List<TieSuggestion>();

        foreach (var control in network.Points)
        {
            SurveyPoint? nearest = null;
            // Starting at infinity means the first non-coincident point always becomes the
            // nearest.
            double nearestMetres = double.PositiveInfinity;

            foreach (var point in surveyPoints)
            {
                // A point on the station's own spot is never proposed, and a closer,
                // non-coincident point is looked for instead.
                if (control.Position.IsCoincidentWith(point.Position))
                {
                    continue;
                }

                double metres = SurveyMath.HorizontalDistance(control.Position, point.Position).Metres;
                // A strict comparison keeps the earlier point on a tie in distance, so the order
                // of surveyPoints decides the winner.
                if (metres < nearestMetres)
                {
                    nearestMetres = metres;
                    nearest = point;
                }
            }

            // This happens when there are no survey points or every one coincides with the
            // station.
            if (nearest is null)
            {
                continue;
            }

            // With no limit, every station that has any non-coincident point produces a
            // suggestion, however far away it is.
            if (maximumDistance is { } limit && nearestMetres > limit.Metres)
            {
                continue;
            }

            var tie = new ControlTie(control.Id, nearest.Id, "Suggested from proximity");
            // Only the nearest point is checked, so a station already tied to its nearest point
            // gets no suggestion, not its second-nearest.
            bool alreadyTied = network.Ties.Any(t =>
                string.Equals(t.ControlId, tie.ControlId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(t.SurveyPointId, tie.SurveyPointId, StringComparison.OrdinalIgnoreCase));

            if (alreadyTied)
            {
                continue;
            }

            // The reported distance comes from Inverse, while the ranking uses HorizontalDistance;
            // the two may differ where elevation counts.
            var (bearing, distance) = SurveyMath.Inverse(control.Position, nearest.Position);
            suggestions.Add(new TieSuggestion(tie, distance, bearing));
        }

        return
        [
            .. suggestions
                .OrderBy(s => s.Distance.Metres)
                .ThenBy(s => s.Tie.ControlId, StringComparer.Ordinal)
        ];
    }
}
