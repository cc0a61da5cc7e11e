using System;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.CAD;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// One drawing layer as shown (and edited) in the Layer Manager.
/// </summary>
public sealed partial class LayerViewModel : ObservableObject, IDisposable
{
    private readonly CadLayer layer;
    private readonly Action onChanged;
    private bool disposed;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private bool isRenaming;

    [ObservableProperty]
    private string displayName = string.Empty;

    /// <summary>
    /// Wraps <paramref name="layer"/>. <paramref name="onChanged"/> runs after
    /// every property change the layer reports.
    /// </summary>
    public LayerViewModel(CadLayer layer, Action onChanged)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(onChanged);
        this.layer = layer;
        this.onChanged = onChanged;
        // Subscribed before anything else can change the layer, so every later change is relayed;
        // Dispose must undo this.
        this.layer.PropertyChanged += OnLayerPropertyChanged;
        // Set from the field, not the generated property, so no change is raised during
        // construction; later renames of the layer do not update it.
        displayName = layer.Name;
    }

    /// <summary>The layer's name.</summary>
    public string Name => layer.Name;

    /// <summary>The layer's group, for the collapsible group headings.</summary>
    public string Group => LayerGroups.Of(layer.Name);

    /// <summary>The dash pattern for the layer's line style — empty for a
    /// solid line.</summary>
    public string DashPattern =>
        layer.LineStyle switch
        {
            LineStyle.Dashed => "4 2",
            LineStyle.Dotted => "1 2",
            LineStyle.DashDot => "4 2 1 2",
            _ => string.Empty,
        };

    /// <summary>The list's second line: the line type as words, then its
    /// width.</summary>
    public string LineDescription =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture,
            "{0}, {1:0.##} wide", layer.LineStyle, layer.LineWidth);

    public bool IsVisible
    {
        get => layer.IsVisible;
        set => layer.IsVisible = value;
    }

    public bool IsLocked
    {
        get => layer.IsLocked;
        set => layer.IsLocked = value;
    }

    public bool IsSelectable
    {
        get => layer.IsSelectable;
        set => layer.IsSelectable = value;
    }

    /// <summary>Percent, not the 0-1 the layer stores.</summary>
    public double OpacityPercent
    {
        // Converts both ways by a factor of 100, so a stored 0.35 reads as 35 and writing 35
        // stores 0.35; no clamping happens here.
        get => layer.Opacity * 100.0;
        set => layer.Opacity = value / 100.0;
    }

    public double LineWidth
    {
        get => layer.LineWidth;
        set => layer.LineWidth = value;
    }

    public LineStyle LineStyle
    {
        get => layer.LineStyle;
        set => layer.LineStyle = value;
    }

    /// <summary>The first seven characters of the layer colour's text — the
    /// swatch row's fill.</summary>
    public string ColourHex => layer.Colour.ToString()[..7];

    public void Dispose()
    {
        // A second Dispose would unsubscribe a handler that is no longer attached; the flag makes
        // repeat calls do nothing.
        if (disposed) return;
        // Without this the layer keeps a reference to this view model through the handler, and a
        // discarded row would keep notifying the owner.
        layer.PropertyChanged -= OnLayerPropertyChanged;
        disposed = true;
    }

    private void OnLayerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The model's name and the CLR property this class exposes for it
        // diverge where a binding has to read differently from the
        // domain term (Opacity 0-1 vs. the list's percent).
        OnPropertyChanged(e.PropertyName switch
        {
            nameof(CadLayer.Opacity) => nameof(OpacityPercent),
            nameof(CadLayer.Colour) => nameof(ColourHex),
            _ => e.PropertyName,
        });

        // The dash pattern and the read-out line under the name both depend
        // on the line style and width.
        if (e.PropertyName is nameof(CadLayer.LineStyle) or nameof(CadLayer.LineWidth))
        {
            // DashPattern depends only on the line style, so a width change raises it needlessly;
            // LineDescription reads both style and width.
            OnPropertyChanged(nameof(DashPattern));
            OnPropertyChanged(nameof(LineDescription));
        }

        // Runs after the relay, so the owner sees the list already notified; it also fires for
        // every layer property, including ones this class does not expose.
        onChanged();
    }
}
