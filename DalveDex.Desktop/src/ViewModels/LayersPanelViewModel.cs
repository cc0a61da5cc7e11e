using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// Decides which panel group a layer belongs to. Keyed on the layer name's
/// prefix, which is the standard engineering naming convention: TRAVERSE-01,
/// CONTROL-PT-04, ROAD-CL-02… These are <i>filters</i>, not DXF layer types —
/// DalveDex's own layers carry DXF's single layer type.
/// </summary>
public static class LayerGroups
{
    public const string Survey     = "Survey";
    public const string Roads      = "Roads";
    public const string Control    = "Control";
    public const string Annotation = "Annotation";
    public const string Frame      = "Frame";

    public static string Of(string layerName)
    {
        // A null name is treated as empty and so falls through to Annotation; matching is
        // case-insensitive.
        string name = (layerName ?? string.Empty).ToUpperInvariant();

        // The core layers ship under their own names.
        if (name is "BOUNDARY" or "POINTS" or "LABELS" or "DIMENSIONS")
            return Survey;

        // Checked in order, so the first match wins: "ROAD-GRID" is Roads, not Frame.
        if (name.Contains("ROAD", StringComparison.Ordinal))
            return Roads;
        if (name.Contains("CONTROL", StringComparison.Ordinal) || name.Contains("TRAVERSE", StringComparison.Ordinal))
            return Control;
        if (name.Contains("GRID", StringComparison.Ordinal) || name.Contains("FRAME", StringComparison.Ordinal)
            || name.Contains("BORDER", StringComparison.Ordinal) || name.Contains("TITLE", StringComparison.Ordinal))
            return Frame;
        // The catch-all: any name matching no rule lands here.
        return Annotation;
    }

    /// <summary>
    /// Fixed order, which is also the panel's group order; every value Of can return is listed
    /// here.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = new[] { Survey, Roads, Control, Annotation, Frame };
}

/// <summary>
/// A named bucket of DXF-style layers: the layer tree's grouping, so what the
/// user sees is grouped by what a layer <i>is</i>, not by the order the drawing
/// happened to be created in. The checkbox rolls up the layers it contains.
/// </summary>
public sealed partial class LayerGroupViewModel : ObservableObject
{
    public LayerGroupViewModel(string name) => Name = name;

    public string Name { get; }

    /// <summary>Every layer in the group, filtered or not.</summary>
    public List<LayerViewModel> AllLayers { get; } = new();

    /// <summary>What the tree shows — <see cref="AllLayers"/> after the search.</summary>
    public ObservableCollection<LayerViewModel> Layers { get; } = new();

    [ObservableProperty]
    private bool isExpanded = true;

    public bool HasLayers => Layers.Count > 0;

    /// <summary>
    /// Counts every layer, so the number stays the same while a search hides some of them.
    /// </summary>
    public string CountText => AllLayers.Count.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Tri-state roll-up: on when every layer is on, off when none are, and
    /// indeterminate — null — when some are. Setting it to null changes no layer.
    /// </summary>
    public bool? IsVisible {
        get => Common(l => l.IsVisible);
        // Null, the indeterminate state, leaves the layers as they are; the notification still
        // fires so the checkbox re-reads its real state.
        set { if (value is { } on) AllLayers.ForEach(l => l.IsVisible = on); OnPropertyChanged(); }
    }

    public bool? IsLocked {
        get => Common(l => l.IsLocked);
        set { if (value is { } on) AllLayers.ForEach(l => l.IsLocked = on); OnPropertyChanged(); }
    }

    private bool? Common(Func<LayerViewModel, bool> read)
    {
        // An empty group reads as indeterminate rather than on or off.
        if (AllLayers.Count == 0)
            return null;
        if (AllLayers.All(read))
            return true;
        // E.g. 2 of 3 visible gives null; 0 of 3 gives false.
        return AllLayers.Any(read) ? null : false;
    }

    internal void Refresh()
    {
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(HasLayers));
        OnPropertyChanged(nameof(CountText));
    }
}

/// <summary>
/// The Layers tree's behaviour, kept apart from the layers themselves so the
/// rendering and import code can go on creating layers without knowing a tree
/// exists.
///
/// The panel runs off the map's own layer collection rather than keeping a
/// parallel set: one list, so the tree and the 2-D/3-D tabs can never disagree
/// about what layers exist.
/// </summary>
public sealed partial class LayersPanelViewModel : ObservableObject
{
    private readonly ObservableCollection<LayerViewModel> source;

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private LayerViewModel? selectedLayer;

    public LayersPanelViewModel(ObservableCollection<LayerViewModel> layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        source = layers;
        // One group per LayerGroups.All entry, created once; Group(name) throws if a layer reports
        // a name outside that list.
        Groups = LayerGroups.All.Select(g => new LayerGroupViewModel(g)).ToList();

        // Any change to the shared collection rebuilds every group from scratch.
        layers.CollectionChanged += OnLayersChanged;
        Rebuild();
    }

    /// <summary>Every group, expanded or not, in a fixed order.</summary>
    public IReadOnlyList<LayerGroupViewModel> Groups { get; }

    public LayerGroupViewModel Group(string name) => Groups.First(g => g.Name == name);

    private void OnLayersChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        foreach (var group in Groups)
        {
            // Handlers are removed before the lists are cleared, so a layer that stays is not
            // subscribed twice and one that was removed stops reporting.
            foreach (var layer in group.AllLayers)
                layer.PropertyChanged -= OnLayerChanged;
            group.AllLayers.Clear();
        }

        foreach (var layer in source)
        {
            Group(layer.Group).AllLayers.Add(layer);
            layer.PropertyChanged += OnLayerChanged;
        }

        // Drops a selection whose layer has gone from the map.
        if (SelectedLayer is not null && !source.Contains(SelectedLayer))
            SelectedLayer = null;

        Filter();
    }

    private void Filter()
    {
        // An empty or blank search term shows every layer.
        string term = SearchText.Trim();

        foreach (var group in Groups)
        {
            group.Layers.Clear();
            // Matches either the display name or the underlying layer name, ignoring case.
            foreach (var layer in group.AllLayers.Where(l => term.Length == 0
                || l.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase)
                || l.Name.Contains(term, StringComparison.OrdinalIgnoreCase)))
            {
                group.Layers.Add(layer);
            }
            // Raised for every group, so counts and roll-ups update even when its filtered list
            // did not change.
            group.Refresh();
        }
    }

    private void OnLayerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only visibility and locking affect the group's roll-up; other property changes are
        // ignored.
        if (sender is LayerViewModel layer && e.PropertyName is nameof(LayerViewModel.IsVisible) or nameof(LayerViewModel.IsLocked))
            Group(layer.Group).Refresh();
    }

    partial void OnSearchTextChanged(string value) => Filter();

    partial void OnSelectedLayerChanged(LayerViewModel? oldValue, LayerViewModel? newValue)
    {
        // Keeps only one layer flagged as selected at a time.
        if (oldValue is not null)
            oldValue.IsSelected = false;
        if (newValue is not null)
        {
            newValue.IsSelected = true;
            // A layer can be selected from the renderer as well as the tree —
            // make sure the row being pointed at is actually on screen.
            Group(newValue.Group).IsExpanded = true;
        }
    }
}
