using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Layout.Templates;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// One editable region of the current template — a <see cref="Kind"/> whose
/// rectangle and anchor the "Edit template" pane writes back.
/// </summary>
public sealed partial class TemplateRegionRow : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public property for each field here, raising change notifications so
    /// the template pane can write edits back.
    /// </summary>
    [ObservableProperty] private TemplateRegionKind kind;

    [ObservableProperty] private string name = string.Empty;

    [ObservableProperty] private double x;

    [ObservableProperty] private double y;

    [ObservableProperty] private double width;

    [ObservableProperty] private double height;

    [ObservableProperty] private TemplateAnchor anchor;
}
