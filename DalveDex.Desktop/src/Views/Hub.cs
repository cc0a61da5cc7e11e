/*
 * Turns stored project records into display-ready cards for a recent-projects list, and provides a
 * modal window for listing, choosing and managing a drawing's parcels. HubCard derives its labels
 * and visibility flags from the wrapped project each time they are read, so a changed project
 * shows through without rebuilding the card. ProjectParcelWindow reads the parcel list through a
 * supplied delegate and reports rename, visibility and removal through events. After raising one
 * of those events it rebuilds the list from the delegate, so the handler must have applied the
 * change before returning. The first parcel in the list is treated as the active one.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DalveDex.Infrastructure;

namespace DalveDex.Desktop.Views;

/// <summary>A recent project ready to display.</summary>
public sealed class HubCard(HubProject project, ImageSource? thumbnail)
{
    /// <summary>
    /// A null project is rejected here, so every computed property below can dereference Project
    /// without checks.
    /// </summary>
    public HubProject Project { get; } = project ?? throw new ArgumentNullException(nameof(project));
    public string Name => Project.Name;
    public string Path => Project.Path;
    /// <summary>
    /// Blank or whitespace-only fields are dropped before joining, so a project with only client
    /// "A" and CRS "B" shows "A  ·  B" with no empty separators.
    /// </summary>
    public string Details =>
        string.Join("  ·  ",
            new[] { Project.Client, Project.Location, Project.Crs, Project.Paper,
                    Project.Scale is { Length: > 0 } && Project.Scale != "Automatic" ? Project.Scale : Project.Scale }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
    public string Dates => $"Last opened {Date(Project.LastOpened)}   ·   Modified {Date(Project.Modified)}";
    public ImageSource? Thumbnail { get; } = thumbnail;
    /// <summary>
    /// Collapsed when a thumbnail is present, so the placeholder and the image never show together.
    /// </summary>
    public Visibility NoThumbnail => Thumbnail is null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PinVisibility => Project.Pinned ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The missing-file marker appears only when the project's Exists flag is false.
    /// </summary>
    public Visibility MissingVisibility => Project.Exists ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// DateTimeOffset.MinValue marks an unknown date and is shown as a dash; any other value is
    /// converted to local time and formatted as day, abbreviated month, year and 24-hour time in
    /// the current culture.
    /// </summary>
    static string Date(DateTimeOffset d) => d == DateTimeOffset.MinValue ? "—" : d.ToLocalTime().ToString("d MMM yyyy, HH:mm", System.Globalization.CultureInfo.CurrentCulture);
}

public sealed record HubAction(string Key, string Title, string Hint);

/// <summary>Dedicated management window for a drawing's stored original and alternative
/// parcels.</summary>
internal sealed class ProjectParcelWindow : Window
{
    readonly ListBox list = new() { MinHeight = 120 };
    /// <summary>
    /// Called on every Refresh and on each removal attempt, so the list reflects the owner's
    /// current parcel collection rather than a snapshot.
    /// </summary>
    readonly Func<IReadOnlyList<DalveDex.Data.Project.ProjectParcel>> read;
    readonly Func<DalveDex.Data.Project.ProjectParcel, bool> visible;
    /// <summary>
    /// The string names the import source: "csv", "text", "cad" or "project". The window does not
    /// refresh after this event, so the handler must call Refresh itself.
    /// </summary>
    internal event Action<string>? AddRequested;
    internal event Action<DalveDex.Data.Project.ProjectParcel, string>? RenameRequested;
    internal event Action<DalveDex.Data.Project.ProjectParcel, bool>? VisibilityRequested;
    internal event Action<DalveDex.Data.Project.ProjectParcel>? RemoveRequested;
    /// <summary>
    /// Set only by the first button, to the selected parcel's Id, just before DialogResult closes
    /// the window with true; it stays null after Cancel or Close.
    /// </summary>
    internal Guid? Chosen { get; private set; }

    internal ProjectParcelWindow(string title, Func<IReadOnlyList<DalveDex.Data.Project.ProjectParcel>> read,
        Func<DalveDex.Data.Project.ProjectParcel, bool> visible, bool manage)
    {
        this.read = read; this.visible = visible; Title = title; Width = 670; SizeToContent = SizeToContent.Height;
        MaxHeight = 630; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        SetResourceReference(BackgroundProperty, "Brush.Surface"); SetResourceReference(ForegroundProperty, "Brush.Text");
        list.MaxHeight = 350;
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Registered first and as the default button, so Enter triggers it; with no selection it
        // does nothing and the window stays open.
        Button(manage ? "Make active" : "Use parcel", () =>
        { if (Selected is DalveDex.Data.Project.ProjectParcel p) { Chosen = p.Id; DialogResult = true; } }, true);
        if (manage)
        {
            Button("Add CSV…", () => AddRequested?.Invoke("csv"));
            Button("Add pasted coordinates…", () => AddRequested?.Invoke("text"));
            Button("Add from CAD…", () => AddRequested?.Invoke("cad"));
            Button("Add from project…", () => AddRequested?.Invoke("project"));
            Button("Rename…", () =>
            {
                if (Selected is not DalveDex.Data.Project.ProjectParcel project) return;
                var ask = new TextInputWindow("Rename parcel", "Parcel name", project.Name) { Owner = this };
                if (ask.ShowDialog() == true && !string.IsNullOrWhiteSpace(ask.Value))
                { RenameRequested?.Invoke(project, ask.Value); Refresh(project.Id); }
            });
            Button("Show / hide", () =>
            {
                if (Selected is DalveDex.Data.Project.ProjectParcel project)
                { VisibilityRequested?.Invoke(project, !visible(project)); Refresh(project.Id); }
            });
            Button("Remove…", () =>
            {
                if (Selected is not DalveDex.Data.Project.ProjectParcel project
                    || project.Layer is null || project.Id == read()[0].Id)
                { MessageBox.Show(this, "Select an inactive added parcel. The original survey remains part of the project.", Title); return; }
                if (MessageBox.Show(this, $"Remove parcel “{project.Name}” and its saved plan settings?",
                    Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                { RemoveRequested?.Invoke(project); Refresh(); }
            });
        }
        // IsCancel lets Escape or this button close the dialog without setting Chosen.
        actions.Children.Add(new Button { Content = manage ? "Close" : "Cancel", IsCancel = true, Padding = new Thickness(9, 4, 9, 4) });
        Content = new StackPanel { Margin = new Thickness(18) };
        ((StackPanel)Content).Children.Add(list); ((StackPanel)Content).Children.Add(actions);
        // The initial fill passes no selection, so the first (active) parcel is selected.
        Refresh();

        // Buttons are appended to the wrap panel in call order, which fixes their on-screen order.
        void Button(string name, Action action, bool isDefault = false)
        {
            var b = new Button { Content = name, Padding = new Thickness(9, 4, 9, 4), Margin = new Thickness(0, 0, 6, 6), IsDefault = isDefault };
            b.Click += (_, _) => action(); actions.Children.Add(b);
        }
    }

    DalveDex.Data.Project.ProjectParcel? Selected => (list.SelectedItem as ListBoxItem)?.Tag as DalveDex.Data.Project.ProjectParcel;

    internal void Refresh(Guid? select = null)
    {
        var parcels = read();
        list.Items.Clear();
        for (var i = 0; i < parcels.Count; i++)
        {
            var p = parcels[i];
            var coords = new List<DalveDex.Geometry.Coordinate>();
            coords.AddRange(p.Points.Select(point => point.Position));
            // The area comes from the polygon through the parcel points in stored order and is
            // shown in square metres to two decimals.
            var area = DalveDex.Survey.SurveyMath.PolygonArea(coords).SquareMetres;
            var item = new ListBoxItem { Tag = p, Content = new TextBlock
            { Text = $"{p.Name}{(i == 0 ? "  ·  Active" : "")}\n{p.Points.Count} points  ·  {area:N2} m²  ·  {p.Crs}  ·  {(visible(p) ? "Visible" : "Hidden")}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) } };
            list.Items.Add(item);
            // A requested Id wins; without one the first row is selected, so Refresh() highlights
            // the active parcel. An Id not in the list leaves nothing selected.
            if (select == p.Id || (select is null && i == 0)) list.SelectedItem = item;
        }
    }
}
