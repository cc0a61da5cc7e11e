using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Layout;
using DalveDex.Survey.Control;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// One leg of the field traverse, as the station list shows it: where the
/// leg ran, its bearing and its length, and how the user is treating it.
///
/// The geometric forms come from the keyplan model; the designation, label
/// and observation can be edited.
/// </summary>
public sealed partial class TraverseLegRow : ObservableObject
{
    public TraverseLegRow(KeyPlanLeg leg)
    {
        ArgumentNullException.ThrowIfNull(leg);
        From = leg.Leg.FromId;
        To = leg.Leg.ToId;
        // Degrees and minutes are joined by a single space, e.g. 45 and 30 show as "45 30".
        Bearing = leg.BearingDegrees + " " + leg.BearingMinutes;
        // Invariant culture, three decimals, e.g. 12.3456 shows as "12.346 m".
        Distance = leg.Leg.Distance.Metres.ToString("F3", CultureInfo.InvariantCulture) + " m";
        // Backing fields are assigned directly, so no change notifications are raised during
        // construction.
        designation = leg.Leg.Note.Designation;
        label = leg.Leg.Note.Label;
        // A note without an observation shows as empty text rather than null.
        observation = leg.Leg.Note.Observation ?? string.Empty;
    }

    /// <summary>The station the leg is measured from.</summary>
    public string From { get; }

    /// <summary>The station the leg reads to.</summary>
    public string To { get; }

    /// <summary>The bearing of the leg, in degrees and minutes.</summary>
    public string Bearing { get; }

    /// <summary>The measured distance of the leg.</summary>
    public string Distance { get; }

    /// <summary>The user's reading of the leg.</summary>
    [ObservableProperty]
    private LegDesignation designation;

    /// <summary>The label the leg's note carries.</summary>
    [ObservableProperty]
    private string label;

    /// <summary>The commentary the note line carries.</summary>
    [ObservableProperty]
    private string observation;
}
