using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalveDex.Data.ControlDatabase;
using DalveDex.Geometry;
using DalveDex.Survey.Control;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// One record exactly as displayed by the control list and payload pane, with the
/// classification rendered in readable terms.
/// </summary>
public sealed record ControlRow(ControlRecord Record)
{
    public string Name => Record.Name;

    public string Order => ControlClassification.Describe(Record.Order);

    public string Family => Record.Family;

    /// <summary>Eastings in metres, to the millimetre.</summary>
    public string Easting => Record.Easting.ToString("F3", CultureInfo.InvariantCulture);

    public string Northing => Record.Northing.ToString("F3", CultureInfo.InvariantCulture);

    /// <summary>
    /// Unknown issue codes are shown verbatim rather than hidden.
    /// </summary>
    public string Status => (Record.IsOfficial ? "Official · " : "Yours · ")
        + (Record.IsValid ? "Valid" : Record.Issue switch { "Conflict" => "Review: same name elsewhere",
                                "Suspicious" => "Review: suspicious coordinate",
                                "Rejected" => "Rejected by surveyor",
                                _ => Record.Issue });
}

/// <summary>A suggested control with its measured distance and bearing.</summary>
public sealed record SuggestedControl(int Rank, ControlRecord Record, Distance Distance, Bearing Bearing)
{
    /// <summary>
    /// Distance follows the user's culture for grouping and decimals, while the bearing is
    /// formatted invariantly with zero decimal places on the seconds.
    /// </summary>
    public string Text => string.Create(CultureInfo.CurrentCulture,
        $"{Rank}. {Record.Name}    {Distance.Metres:N2} m    " +
        $"Bearing: {BearingFormatter.ToDms(Bearing, 0, CultureInfo.InvariantCulture)}");
}

/// <summary>
/// A suggested control group for presentation: the controls that form it, nearest first,
/// each with the exact distance of the survey's start point from it.
/// </summary>
public sealed record RecommendedGroup(
    ControlGroupSuggestion Suggestion,
    IReadOnlyList<SuggestedControl> Controls)
{
    /// <summary>One line, for the group table.</summary>
    public string Text => string.Create(CultureInfo.CurrentCulture,
        $"{Suggestion.Family}: {string.Join(", ", Suggestion.Controls.Select(c => c.Name))}  " +
        $"(mean {Suggestion.MeanDistanceMetres:N0} m" +
        $"{(Suggestion.ParcelInside ? ", surrounds the parcel" : string.Empty)})");
}
