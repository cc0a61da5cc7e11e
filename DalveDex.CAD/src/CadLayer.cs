/*
 * Holds one layer's visibility, lock and selectability flags and its style values, and reports
 * changes through INotifyPropertyChanged. Every setter goes through Set, which ignores unchanged
 * values, raises PropertyChanged for the property, and also raises it for CanPick when one of the
 * three flags it depends on changes. Opacity, line width and text size are clamped before they are
 * stored.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DalveDex.Core.Styling;

namespace DalveDex.CAD;

/// <summary>
/// A drawing layer. A CAD drawing's layers are user-controlled: visible, locked (visible but
/// uneditable), selectable, styled.
/// </summary>
public sealed class CadLayer : INotifyPropertyChanged
{
    /// <summary>
    /// Defaults for a new layer: black, width 1, 11-point text, visible, unlocked, selectable,
    /// fully opaque.
    /// </summary>
    private RgbaColor colour = RgbaColor.Black;
    private double lineWidth = 1.0;
    private LineStyle lineStyle;
    private double textSize = 11.0;
    private bool isVisible = true;
    private bool isLocked;
    private bool isSelectable = true;
    private double opacity = 1.0;

    public CadLayer(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
    }

    public string Name { get; }

    public bool IsVisible
    {
        get => isVisible;
        set => Set(ref isVisible, value);
    }

    public bool IsLocked
    {
        get => isLocked;
        set => Set(ref isLocked, value);
    }

    public bool IsSelectable
    {
        get => isSelectable;
        set => Set(ref isSelectable, value);
    }

    public double Opacity
    {
        get => opacity;
        // The value is clamped before the equality check. Setting 1.5 when opacity is already 1
        // stores 1 and raises nothing.
        set => Set(ref opacity, Math.Clamp(value, 0, 1));
    }

    public LineStyle LineStyle
    {
        get => lineStyle;
        set => Set(ref lineStyle, value);
    }

    public double LineWidth
    {
        get => lineWidth;
        set => Set(ref lineWidth, Math.Clamp(value, 0.1, 20));
    }

    public RgbaColor Colour
    {
        get => colour;
        set => Set(ref colour, value);
    }

    public double TextSize
    {
        get => textSize;
        set => Set(ref textSize, Math.Clamp(value, 4, 72));
    }

    /// <summary>Whether the layer's entities should be picked at all (visible, not locked and selectable).</summary>
    public bool CanPick => IsVisible && !IsLocked && IsSelectable;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The layer's colour with its opacity applied — what a render actually draws.</summary>
    public RgbaColor EffectiveColour() => Colour.WithOpacity(Opacity);

    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returning early here means an unchanged value raises no event.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        // CanPick has no backing field, so listeners learn of its change only through this extra
        // event.
        if (propertyName is nameof(IsVisible) or nameof(IsLocked) or nameof(IsSelectable))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanPick)));
        }
    }
}
