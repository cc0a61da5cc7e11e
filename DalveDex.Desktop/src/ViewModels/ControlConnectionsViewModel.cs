using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveDex.Core.Precision;
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Desktop.ViewModels;

/// <summary>One connection the control tie step offers: a control point paired with a survey point.</summary>
/// <remarks>
/// Constructed only by the ViewModel. <see cref="IsExisting"/> distinguishes a tie the
/// survey file already carries (unticking records a rejection) from a suggestion (ticking
/// accepts it). Distance and bearing are shown, never written automatically: BRIDADEX
/// suggests, which survey the control belongs to is the operator's decision.
/// </remarks>
public sealed partial class ControlConnectionRow : ObservableObject
{
    public ControlConnectionRow(ControlTie tie, Distance distance, Bearing bearing,
        DalveDex.Core.Precision.PrecisionPolicy precision, bool isExisting)
    {
        ArgumentNullException.ThrowIfNull(tie);
        ArgumentNullException.ThrowIfNull(precision);
        Tie = tie;
        IsExisting = isExisting;
        // Stated ties start ticked so that applying without changes adds and removes nothing.
        isAccepted = isExisting;
        var rule = precision.For(PrecisionScope.Display);
        // The number of decimal places comes from the display precision rule and the
        // separator from the current culture.
        DistanceText = distance.Metres.ToString($"F{rule.Distances}", CultureInfo.CurrentCulture) + " m";
        BearingText = BearingFormatter.ToDms(bearing, rule.BearingSeconds, CultureInfo.CurrentCulture);
    }

    /// <summary>The tie as written to the survey file.</summary>
    public ControlTie Tie { get; }

    public string ControlId => Tie.ControlId;

    public string SurveyPointId => Tie.SurveyPointId;

    public string DistanceText { get; }

    public string BearingText { get; }

    /// <summary>True for a tie the survey file already carries; unticking records a rejection.</summary>
    public bool IsExisting { get; }

    public string Origin => IsExisting ? "Stated" : "Suggested";

    /// <summary>Whether this connection should be in the survey file once applied.</summary>
    [ObservableProperty]
    private bool isAccepted;
}

/// <summary>Reviews how the control network connects into the surveys, tie by tie.</summary>
/// <remarks>
/// BRIDADEX suggests the connection from proximity alone; it cannot see plans, only
/// coordinates, so which station a survey is referred to is always the operator's call, and
/// this screen never writes a tie itself. Existing ties default to ticked (nothing
/// happens on open) and the suggestions to unticked, so a walk through the screen confirms
/// rather than doubles.
/// </remarks>
public sealed partial class ControlConnectionsViewModel : ObservableObject
{
    private readonly ControlNetwork network;
    private readonly IReadOnlyList<SurveyPoint> surveyPoints;
    private readonly PrecisionPolicy precision;

    public ControlConnectionsViewModel(ControlNetwork network, IReadOnlyList<SurveyPoint> surveyPoints,
        PrecisionPolicy precision)
    {
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(surveyPoints);
        ArgumentNullException.ThrowIfNull(precision);
        this.network = network;
        this.surveyPoints = surveyPoints;
        this.precision = precision;
        Reload();
    }

    public ObservableCollection<ControlConnectionRow> Rows { get; } = new();

    public bool HasRows => Rows.Count > 0;

    public string Summary
    {
        get
        {
            // These counts come from IsExisting, not IsAccepted, so ticking rows does not change
            // the summary.
            var suggested = Rows.Count(r => !r.IsExisting);
            var stated = Rows.Count(r => r.IsExisting);
            // An empty list is explained by whichever input is missing: no control first,
            // otherwise no survey points.
            if (Rows.Count == 0)
                return network.IsEmpty
                    ? "There are no control points to connect. Add or import control first."
                    : "There are no survey points to connect the control to.";
            return string.Format(CultureInfo.CurrentCulture,
                "{0} suggested from proximity, {1} already stated. BRIDADEX suggests; which " +
                "stations the survey is referred to is your decision.",
                suggested, stated);
        }
    }

    /// <summary>The connections to add: ticked suggestions only.</summary>
    public IReadOnlyList<ControlTie> TiesToAdd() =>
        [.. Rows.Where(r => r.IsAccepted && !r.IsExisting).Select(r => r.Tie)];

    /// <summary>The stated connections to remove: those the operator unticked.</summary>
    public IReadOnlyList<ControlTie> TiesToRemove() =>
        [.. Rows.Where(r => !r.IsAccepted && r.IsExisting).Select(r => r.Tie)];

    [RelayCommand]
    private void AcceptAll()
    {
        // Each assignment raises its own change notification, so the grid updates row by row.
        foreach (var row in Rows) row.IsAccepted = true;
    }

    [RelayCommand]
    private void RejectAll()
    {
        foreach (var row in Rows) row.IsAccepted = false;
    }

    private void Reload()
    {
        // Clearing first means a reload replaces the rows instead of appending duplicates.
        Rows.Clear();
        foreach (var stated in network.TieGeometry(surveyPoints))
            Rows.Add(new(
                new(stated.FromId, stated.ToId, string.Empty), stated.Distance, stated.Bearing,
                precision, isExisting: true));
        foreach (var suggestion in ControlTieSuggester.Suggest(network, surveyPoints))
            Rows.Add(new(suggestion.Tie, suggestion.Distance, suggestion.Bearing,
                precision, isExisting: false));
        // Rows changing does not raise these properties by itself, so both are raised once the
        // list is filled.
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(Summary));
    }
}
