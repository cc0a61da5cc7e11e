using CommunityToolkit.Mvvm.ComponentModel;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// One reviewable spacing gap between a pair of stations. <see cref="Gap"/> is the editable
/// distance, in metres, between the pair.
/// </summary>
public sealed partial class SpacingPairRow(string id, string label, double gap) : ObservableObject
{
    /// <summary>A stable key identifying the pair.</summary>
    public string Id { get; } = id;

    /// <summary>The label shown for the pair.</summary>
    public string Label { get; } = label;

    /// <summary>The gap between the pair, in metres, rounded to two decimals when the row is created.</summary>
    [ObservableProperty]
    private double gap = System.Math.Round(gap, 2);
}
