/*
 * Runs a dashboard with three views: a welcome page, a survey-tool page that also serves as the
 * new-project page, and a searchable, sortable catalogue of recent projects, each reached from
 * sidebar buttons and drop-down menus. Almost every user choice is passed to the host as an event
 * such as SetupRequested, ActionRequested, OpenProjectRequested or DeleteRequested; only layout,
 * paging, the catalogue list and a short recent-tools record are handled here. Show must supply a
 * catalogue before the recent-project list or the recent-tools record does anything, and the
 * open-project name it passes decides whether survey-plan tools start a new setup or act on that
 * project. Recently used tool keys are kept as JSON in a file under the catalogue root, and
 * licence changes refresh the status icon and greeting while the view is loaded.
 */
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using DalveDex.Desktop.Licensing;
using DalveDex.Desktop.Themes;
using DalveDex.Infrastructure;
using DalveDex.Licensing;
using Microsoft.Win32;

namespace DalveDex.Desktop.Views;

/// <summary>Modern project landing page with a full recent-project catalogue.</summary>
public sealed partial class ProjectHubView : UserControl
{
    /// <summary>
    /// Each Key is the string passed to RunDashboardAction; the first four keys are also the ones
    /// treated there as survey-plan workflows.
    /// </summary>
    private static readonly DashboardTool[] SurveyTools =
    [
        new("normal", "Normal Survey Plan", "Prepare a standard survey plan.", "\uE8A1"),
        new("composite", "Composite Plan Plotter", "Plot multiple parcels on one sheet.", "\uE81E"),
        new("estate", "Estate Layout Generator", "Lay out estate plots and roads.", "\uE8A9"),
        new("control-survey", "Control Mapping Plan", "Prepare a traverse and control plan.", "\uE707"),
        new("convert", "Coordinate Converter", "Convert coordinates between reference systems.", "\uE8EF"),
        new("nno", "NNO Converter", "Convert Nigeria National Origin coordinates to UTM.", "\uE8AB"),
        new("crs", "Coordinate Reference System", "Browse supported coordinate reference systems.", "\uE774")
    ];
    /// <summary>
    /// Used only to validate keys in Used and to title recent tools in RecentToolActions; for keys
    /// shared with SurveyTools ("control-survey", "crs", "nno", "convert") the entry here wins, so
    /// its title is the one shown.
    /// </summary>
    private static readonly HubAction[] Actions =
    [
        new("cloud", "Cloud Projects", "BRIDADEX Cloud: your projects on every computer"),
        new("cad-import", "Import CAD", "A DXF or DWG drawing into the project"),
        new("control-survey", "Control Survey", "Controls, traverse and control mapping"),
        new("templates", "Template Editor", "Survey plan sheet templates"),
        new("plan", "Survey Plan Generator", "Preview and export the plan (PDF, DXF, PNG)"),
        new("text-import", "Coordinate Text Import", "Paste or open coordinate text"),
        new("crs", "CRS Manager", "The project's coordinate reference system"),
        new("nno", "NNO Converter", "Convert NNO coordinates to UTM"),
        new("convert", "Coordinate Converter", "Convert between supported coordinate reference systems"),
        new("settings", "Settings", "Preferences, theme and defaults")
    ];
    /// <summary>
    /// Header of the last item in the "data" menu; ShowCloud replaces it, adding the account name
    /// when one is given.
    /// </summary>
    private string cloudStatus = "Cloud Projects";
    private HubPage page = HubPage.Welcome;
    /// <summary>
    /// Starts at -1, a count no layout produces, so the first layout after the cards exist always
    /// builds the grid definitions.
    /// </summary>
    private int dashboardColumns = -1;
    /// <summary>
    /// Null means the sidebar collapses automatically by width; once the toggle is used, the user's
    /// choice holds from then on.
    /// </summary>
    private bool? collapseSidebar;
    /// <summary>
    /// Null means no project is open, which disables "Return to drawing" and sends survey-plan
    /// tools to setup.
    /// </summary>
    private string? openProject;
    public ProjectHubView()
    {
        InitializeComponent();
        InitializeDashboard();
        LicenseNav.Content = "Version " + ProductInfo.Version;
        // The handler is kept in a local so the very same delegate can be unsubscribed, and it
        // queues ShowStatus on this control's dispatcher instead of running it on the raising
        // thread.
        EventHandler<LicenseState> changed = (_, _) =>
            Dispatcher.BeginInvoke(ShowStatus);
        // Subscribing on Loaded and unsubscribing on Unloaded stops the licence service from
        // holding on to the view while it is off screen.
        Loaded += (_, _) => AppLicense.Service.Changed += changed;
        Unloaded += (_, _) => AppLicense.Service.Changed -= changed;
    }
    private ProjectHubCatalog? catalog;
    private HubSort sort = HubSort.MostUsed;
    private string? profileName;
    public event EventHandler<string>? SetupRequested;
    public event EventHandler? OpenRequested, ImportRequested;
    public event EventHandler<string>? OpenProjectRequested, ActionRequested, DeleteRequested;
    public event EventHandler? ReturnRequested;

    /// <summary>
    /// Assumes the first two children of WelcomeChoices are buttons; they get DashboardTool content
    /// so they share the card template's look.
    /// </summary>
    private void InitializeDashboard()
    {
        ((Button)WelcomeChoices.Children[0]).Content = new DashboardTool("new", "NEW PROJECT",
            "Start a new surveying or geospatial project.", "\uE7C3");
        ((Button)WelcomeChoices.Children[1]).Content = new DashboardTool("open", "EXISTING PROJECT",
            "Open an existing BRIDADEX project.", "\uE838");
        SetDashboardPage(HubPage.Welcome);
    }

    /// <summary>
    /// Builds one card per SurveyTools entry, with the key in Tag for OnDashboardAction; callers
    /// run it only while QuickActions has no children, so cards are never duplicated.
    /// </summary>
    private void CreateToolCards()
    {
        foreach (var tool in SurveyTools)
        {
            var button = new Button
            {
                Style = (Style)FindResource("Dashboard.Card"),
                ContentTemplate = (DataTemplate)FindResource("Dashboard.CardContent"),
                Content = tool,
                Tag = tool.Key
            };
            AutomationProperties.SetName(button, tool.Title);
            button.Click += OnDashboardAction;
            QuickActions.Children.Add(button);
        }
    }

    private void OnDashboardSizeChanged(object sender, SizeChangedEventArgs e)
        => LayoutDashboard();

    private void OnSidebarToggle(object sender, RoutedEventArgs e)
    {
        collapseSidebar = SidebarToggle.IsChecked == true;
        LayoutDashboard();
    }

    /// <summary>
    /// Example: ActualWidth 900 with the sidebar expanded leaves 900 - 182 = 718, so the welcome
    /// choices get 2 columns, the wide search and sort boxes, and 2 tool columns, putting the 7
    /// cards on rows 0 to 3 with one card on the last row.
    /// </summary>
    private void LayoutDashboard()
    {
        // Requiring ActualWidth > 0 keeps the sidebar expanded before the first measure, when the
        // width still reads 0.
        var collapsed = collapseSidebar ?? (ActualWidth > 0 && ActualWidth < 690);
        SidebarToggle.IsChecked = collapsed;
        SidebarColumn.Width = new GridLength(collapsed ? 52 : 182);
        // Exposes the collapsed state through the control's Tag.
        Tag = collapsed;
        var toggleLabel = SidebarToggle.IsChecked == true ? "Expand navigation" : "Collapse navigation";
        SidebarToggle.ToolTip = toggleLabel;
        AutomationProperties.SetName(SidebarToggle, toggleLabel);
        var width = ActualWidth - SidebarColumn.Width.Value;
        WelcomeChoices.Columns = width >= 500 ? 2 : 1;
        Search.Width = width >= 620 ? 200 : 112;
        SortBox.Width = width >= 620 ? 140 : 104;
        // Without cards there is no grid to arrange, and dashboardColumns is left alone so the
        // first layout after CreateToolCards still rebuilds.
        if (QuickActions.Children.Count == 0)
            return;
        var columns = width >= 790 ? 3 : width >= 550 ? 2 : 1;
        // Resizing within the same band leaves the existing rows and columns in place.
        if (columns == dashboardColumns)
            return;
        dashboardColumns = columns;
        QuickActions.ColumnDefinitions.Clear();
        QuickActions.RowDefinitions.Clear();
        for (var column = 0; column < columns; column++)
            QuickActions.ColumnDefinitions.Add(new ColumnDefinition());
        for (var index = 0; index < QuickActions.Children.Count; index++)
        {
            var row = index / columns;
            // Rows are added lazily, one as each index reaches a new row, all sized to their
            // content.
            if (row == QuickActions.RowDefinitions.Count)
                QuickActions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(QuickActions.Children[index], row);
            Grid.SetColumn(QuickActions.Children[index], index % columns);
        }
    }

    private void SetDashboardPage(HubPage next)
    {
        // The stored page decides how RunDashboardAction routes survey-plan keys and "crs".
        page = next;
        // NewProject and Tools show the same tool panel and differ only in the subtitle and in
        // that routing.
        var tools = next is HubPage.NewProject or HubPage.Tools;
        WelcomeDashboard.Visibility = next == HubPage.Welcome
            ? Visibility.Visible : Visibility.Collapsed;
        SurveyDashboard.Visibility = tools ? Visibility.Visible : Visibility.Collapsed;
        RecentDashboard.Visibility = next == HubPage.Recent
            ? Visibility.Visible : Visibility.Collapsed;
        if (tools)
        {
            // Tool cards are built on the first visit to either tool page, then laid out for the
            // current width.
            if (QuickActions.Children.Count == 0)
                CreateToolCards();
            ToolsSubtitle.Text = next == HubPage.NewProject
                ? "Choose a project workflow or open a standalone utility."
                : "Choose a survey tool.";
            LayoutDashboard();
            SurveyDashboard.ScrollToTop();
        }
        System.Windows.Controls.Primitives.Selector.SetIsSelected(HomeNav, next == HubPage.Welcome);
        System.Windows.Controls.Primitives.Selector.SetIsSelected(ToolsNav, tools);
        System.Windows.Controls.Primitives.Selector.SetIsSelected(RecentNav, next == HubPage.Recent);
        // The recent page reloads the catalogue each time it is shown, so pins, removals and
        // renames appear.
        if (next == HubPage.Recent)
            Refresh();
    }

    internal void ShowNewProjectTools() => SetDashboardPage(HubPage.NewProject);

    private void OnDashboardPage(object sender, RoutedEventArgs e)
    {
        // A missing or unknown Tag falls back to the welcome page.
        var destination = (sender as Button)?.Tag as string;
        var next = destination switch
        {
            "recent" => HubPage.Recent,
            "tools" => HubPage.Tools,
            _ => HubPage.Welcome
        };
        SetDashboardPage(next);
    }

    private void OnDashboardAction(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string key })
            RunDashboardAction(key);
    }

    /// <summary>Dispatches a dashboard choice to creation, opening or a survey tool.</summary>
    private void RunDashboardAction(string key)
    {
        // Example: "estate" from the NewProject page, or with no project open, raises
        // SetupRequested; from the Tools page with a project open it is recorded and raised as
        // ActionRequested("estate").
        var isSurveyPlan = key is "normal" or "composite" or "estate" or "control-survey";
        if (isSurveyPlan && (page == HubPage.NewProject || openProject is null))
        {
            SetupRequested?.Invoke(this, key);
            return;
        }

        // Only this branch records the key, so tools that start a setup are never added to the
        // recent-tools list.
        Used(key);
        ActionRequested?.Invoke(this,
            page == HubPage.NewProject && key == "crs" ? "crs-browse" : key);
    }

    /// <summary>Shows a categorised shortcut menu under a dashboard button.</summary>
    private void OnDashboardMenu(object sender, RoutedEventArgs e)
    {
        // The button's Tag picks the category; a category with no matching case opens an empty
        // menu.
        if (sender is not Button { Tag: string category } button)
            return;
        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Builds menu items that run an action on click, optionally disabled; it adds them to the
        // menu created above.
        void Add(string title, Action run, bool enabled = true)
        {
            var item = new MenuItem { Header = title, IsEnabled = enabled };
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }
        void Tool(string title, string key)
            => Add(title, () => RunDashboardAction(key));
        switch (category)
        {
            case "project":
                // The menu reuses the button's click arguments to call the ordinary click
                // handlers; "Return to drawing" is enabled only while a project is open.
                Add("Return to drawing", () => OnReturn(this, e), openProject is not null);
                Add("Open Project…", () => OnOpen(this, e));
                Add("Recent Projects", () => SetDashboardPage(HubPage.Recent));
                Tool("Cloud Projects", "cloud");
                // Recent tools appear newest first, as stored by Used, and keys no longer defined
                // are dropped.
                foreach (var action in RecentToolActions())
                    Tool("Recent tool · " + action.Title, action.Key);
                break;
            case "data":
                Tool("Parcel Manager…", "parcels");
                Tool("Select Parcel from CAD Drawing…", "cad-parcel");
                Tool("Parcel Report…", "report");
                Add("Import coordinates from CSV…", () => OnImport(this, e));
                Tool("Paste or import coordinate text…", "text-import");
                Tool("Import CAD drawing…", "cad-import");
                Tool("Import survey plan (OCR)…", "ocr-import");
                Tool("Control Database…", "database");
                Tool("Control Tools…", "control-tools");
                Tool("Template Designer…", "templates");
                // The cloud item shows the latest status text from ShowCloud but runs the same
                // "cloud" action.
                Add(cloudStatus, () => RunDashboardAction("cloud"));
                break;
            case "map":
                Tool("Open drawing workspace", "workspace");
                // Basemap keys are "basemap:" plus a name, passed to the host unchanged through
                // ActionRequested.
                Tool("Google Satellite", "basemap:Satellite");
                Tool("Esri World Imagery", "basemap:Esri");
                Tool("OpenStreetMap streets", "basemap:OpenStreetMap");
                Tool("Google Roadmap", "basemap:Roadmap");
                Tool("NASA Blue Marble", "basemap:Nasa");
                Tool("Turn off imagery", "basemap:Off");
                Tool("Settings…", "settings");
                break;
            case "crs":
                Tool("Project coordinate reference system…", "crs");
                Tool("Coordinate Converter…", "convert");
                Tool("NNO Converter…", "nno");
                break;
            case "control":
                Tool("Control Mapping Plan…", "control-survey");
                Tool("Control Database…", "database");
                Tool("Add Control Point…", "control-add");
                Tool("Import Control Points…", "control-import");
                Tool("Connect Control to Survey…", "control-connect");
                Tool("Control Schedule…", "control-schedule");
                break;
            case "help":
                Tool("Check for updates…", "updates");
                Add("License…", () => OnLicense(this, e));
                Tool("About BRIDADEX…", "about");
                break;
        }
        menu.IsOpen = true;
    }

    /// <summary>Shows the open project and its status on the dashboard.</summary>
    private void ShowDashboardProject(string? name, string? status)
    {
        // Besides the label, the name decides survey-plan routing and whether the return item is
        // enabled.
        openProject = name;
        DashboardProject.Text = name ?? "No project open";
        DashboardProject.ToolTip = DashboardProject.Text;
        DashboardProjectStatus.Text = status;
        // The status line shows only when both a project name and a status are given.
        DashboardProjectStatus.Visibility = name is not null && status is not null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Shows the catalogue; <paramref name="openProject"/> marks the open project.</summary>
    /// <param name="openProject">Display name of the project currently in use, if any.</param>
    public void Show(ProjectHubCatalog hub, string? openProject,
        string? projectStatus = null)
    {
        // A null catalogue throws before any state changes; otherwise the view resets to the
        // welcome page and refreshes the licence status and greeting.
        catalog = hub ?? throw new ArgumentNullException(nameof(hub));
        ShowDashboardProject(openProject, projectStatus);
        SetDashboardPage(HubPage.Welcome);
        ShowStatus();
    }

    /// <summary>Records a recently used tool for the dashboard menu.</summary>
    public void Used(string key)
    {
        // Does nothing before Show has set a catalogue or for a key found in neither table.
        if (catalog is null || (Actions.All(a => a.Key != key) &&
            SurveyTools.All(a => a.Key != key)))
            return;
        // Moves the key to the front without duplicates and keeps four; stored [a, b, c, d]
        // becomes [c, a, b, d] after Used("c") and [e, a, b, c] after Used("e").
        var used = new List<string> { key };
        used.AddRange(RecentToolKeys().Where(k => k != key));
        // Failure to write is ignored only for IOException; the list in memory is not kept, so the
        // next read uses whatever is on disk.
        try
        {
            File.WriteAllText(ToolsFile, JsonSerializer.Serialize(used.Take(4).ToArray()));
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Requires a catalogue; Used and RecentToolKeys check for one before reading this.
    /// </summary>
    private string ToolsFile => Path.Combine(catalog!.Root, "hub-tools.json");

    /// <summary>Redraws the cards for the current search and sort.</summary>
    public void Refresh()
    {
        if (catalog is null)
            return;
        var found = catalog.Query(Search.Text, sort);
        // Empty reflects the whole catalogue, not the search result, so a search with no matches
        // shows an empty list rather than the empty-state panel.
        var empty = catalog.Projects.Count == 0;
        Empty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        ListScroll.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        // Cards appear at once, thumbnails load behind them and swap in when ready.
        var placeholders = found.Select(p => new HubCard(p, null)).ToList();
        Projects.ItemsSource = placeholders;
        // Captures the current catalogue so the background result can be checked against a later
        // Show.
        var scope = catalog;
        // Cards are rebuilt with thumbnails on a worker thread, and the result is handed back
        // through the dispatcher.
        _ = Task.Run(() => found.Select(p => new HubCard(p, Thumbnail(scope.ThumbnailPath(p.Path)))).ToList())
            .ContinueWith(t => Dispatcher.BeginInvoke(() =>
            {
                // The result is applied only if the same catalogue is shown and this call's
                // placeholders are still bound; a newer Refresh or Show discards it, and a failed
                // task leaves the placeholders.
                if (t.IsCompletedSuccessfully && ReferenceEquals(scope, catalog)
                    && ReferenceEquals(Projects.ItemsSource, placeholders))
                    Projects.ItemsSource = t.Result;
            }), TaskScheduler.Default);
    }

    /// <summary>
    /// Returns a frozen thumbnail decoded to 216 pixels wide, or null when the file is missing or
    /// cannot be read.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage? Thumbnail(string file)
    {
        try
        {
            if (!File.Exists(file))
                return null;
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, and IgnoreImageCache makes a changed
            // thumbnail be read again instead of reusing an earlier decode of the same path.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            image.UriSource = new Uri(file);
            image.DecodePixelWidth = 216;
            image.EndInit();
            // Freezing lets an image built on the worker thread be used by the UI thread.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException)
        {
            return null;
        }
    }


    /// <summary>
    /// Returns an empty list when no catalogue is set, the file is absent, reading fails with
    /// IOException, the JSON is invalid, or it holds null.
    /// </summary>
    private List<string> RecentToolKeys()
    {
        try
        {
            return catalog is { } && File.Exists(ToolsFile)
                ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(ToolsFile)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Keys are resolved in stored order; keys found in neither table give null and are removed by
    /// OfType.
    /// </summary>
    private List<HubAction> RecentToolActions() =>
        RecentToolKeys()
            .Select(key => Actions.FirstOrDefault(a => a.Key == key)
                ?? SurveyTools.Where(t => t.Key == key)
                    .Select(t => new HubAction(t.Key, t.Title, t.Description))
                    .FirstOrDefault())
            .OfType<HubAction>()
            .ToList();

    private void ShowStatus()
    {
        var license = AppLicense.Service.Current;
        // When the licence is not usable, its message becomes the tooltip so the reason is visible
        // on hover.
        var licensed = license.IsUsable;
        ToolIcon.SetGlyph(LicenseNav, licensed ? "\uE73E" : "\uE7BA");
        LicenseNav.ToolTip = licensed ? "Licence status" : license.Message;
        ShowGreeting();
    }

    /// <summary>Welcomes the licensee by first name when one is known.</summary>
    private void ShowGreeting()
    {
        var license = AppLicense.Service.Current;
        // The cloud display name wins; the licence customer is used only while the licence is
        // usable.
        var name = !string.IsNullOrWhiteSpace(profileName)
            ? profileName
            : license.IsUsable ? license.Claims?.Customer : null;
        // A null separator splits on any whitespace and empties are dropped, so "  A  B " gives
        // "A"; a blank or missing name leaves first null and the generic greeting.
        var first = name?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        WelcomeGreeting.Text = first is null ? "Hello, Welcome to BRIDADEX" : $"Hello, {first}";
    }
    /// <summary>Shows the signed-in cloud account on the cloud dashboard card.</summary>
    public void ShowCloud(string status, string? account, string? displayName)
    {
        // For example, status "Signed in" with account "x" gives "Signed in · x".
        cloudStatus = account is null ? status : $"{status} · {account}";
        // A null display name clears the earlier one, so the greeting falls back to the licence
        // customer.
        profileName = displayName;
        ShowGreeting();
    }

    private void OnNew(object sender, RoutedEventArgs e)
    {
        ShowNewProjectTools();
    }

    private void OnOpen(object sender, RoutedEventArgs e)
        => OpenRequested?.Invoke(this, EventArgs.Empty);

    private void OnImport(object sender, RoutedEventArgs e)
        => ImportRequested?.Invoke(this, EventArgs.Empty);

    private void OnReturn(object sender, RoutedEventArgs e)
        => ReturnRequested?.Invoke(this, EventArgs.Empty);

    private void OnLicense(object sender, RoutedEventArgs e)
    {
        // The dialog is modal; status is refreshed after it closes whether or not the service
        // raised Changed.
        var window = new LicenseWindow { Owner = Window.GetWindow(this) };
        window.ShowDialog();
        ShowStatus();
    }
    private void OnSearch(object sender, TextChangedEventArgs e)
    {
        // The hint overlay shows only while the box is empty, and each keystroke re-queries the
        // catalogue.
        SearchHint.Visibility = Search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Refresh();
    }

    private void OnSort(object sender, SelectionChangedEventArgs e)
    {
        // Index 0, -1 or any other value falls back to most used.
        sort = SortBox.SelectedIndex switch
        {
            1 => HubSort.Name,
            2 => HubSort.Recent,
            _ => HubSort.MostUsed
        };
        Refresh();
    }

    /// <summary>A click anywhere on a card opens its project (double-click).</summary>
    private void OnCardClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Single clicks fall through, so only a double-click opens the project.
        if (e.ClickCount == 2 && sender is FrameworkElement { Tag: HubCard card })
            Open(card.Project);
    }

    private void OnCardOpen(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: HubCard card })
            Open(card.Project);
    }

    private void Open(HubProject project)
    {
        // The file may have been moved; offer to find it rather than fail.
        if (project.Exists)
        {
            OpenProjectRequested?.Invoke(this, project.Path);
            return;
        }
        // Yes locates the file, No removes the entry from the catalogue, and Cancel or closing the
        // box leaves everything unchanged.
        var answer = MessageBox.Show(Window.GetWindow(this),
            $"Project file not found.\n\n{project.Path}\n\nYes: locate the project.   No: remove it from Recent Projects.   Cancel: leave it.",
            "BRIDADEX", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (answer == MessageBoxResult.No)
        {
            catalog!.Remove(project.Path);
            Refresh();
            return;
        }
        if (answer != MessageBoxResult.Yes)
            return;
        // The dialog is seeded with the old file name to make the moved file easy to pick.
        var dialog = new OpenFileDialog
        {
            Title = $"Locate {project.Name}",
            Filter = "BRIDADEX projects (*.geoproj)|*.geoproj",
            FileName = Path.GetFileName(project.Path)
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            // The catalogue entry moves to the new path before the open request, so the recent
            // list and the host agree on the location.
            catalog!.Relocate(project.Path, dialog.FileName);
            Refresh();
            OpenProjectRequested?.Invoke(this, dialog.FileName);
        }
    }

    /// <summary>Shows the tile's menu: open, open folder, pin, rename, remove, delete.</summary>
    private void OnCardMenu(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: HubCard card } button)
            return;
        var p = card.Project;
        var menu = new ContextMenu { PlacementTarget = button };
        void Add(string header, Action act, bool enabled = true)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }
        Add("Open", () => Open(p));
        Add("Open Folder", () =>
        {
            // The quoted /select argument makes Explorer open the containing folder with the file
            // highlighted; the item is disabled when the file is missing.
            var psi = new ProcessStartInfo("explorer.exe", $"/select,\"{p.Path}\"")
            {
                UseShellExecute = true
            };
            Process.Start(psi)?.Dispose();
        }, p.Exists);
        // The toggle uses the card's Pinned snapshot, and the refresh rebuilds cards with the new
        // state.
        Add(p.Pinned ? "Unpin" : "Pin to top", () =>
        {
            catalog!.Pin(p.Path, !p.Pinned);
            Refresh();
        });
        Add("Rename…", () => Rename(p), p.Exists);
        menu.Items.Add(new Separator());
        Add("Remove from Recent", () =>
        {
            catalog!.Remove(p.Path);
            Refresh();
        });
        // Deletion belongs to the host; this view only raises DeleteRequested with the path.
        Add("Delete Project…", () => DeleteRequested?.Invoke(this, p.Path), p.Exists);
        menu.IsOpen = true;
    }

    private void Rename(HubProject p)
    {
        var dialog = new TextInputWindow("Rename project",
            "New name for the project file:", p.Name)
        { Owner = Window.GetWindow(this) };
        // Cancelling or entering a blank name leaves the file untouched.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Value))
            return;
        try
        {
            // Input and access errors are reported in a message box; the list refreshes either way
            // so it matches the disk.
            catalog!.Rename(p.Path, dialog.Value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(Window.GetWindow(this),
                "The project could not be renamed.\n\n" + ex.Message, "BRIDADEX",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        Refresh();
    }

    /// <summary>
    /// Used as button content for the card template and as the source of tool titles for
    /// recent-tool menu entries.
    /// </summary>
    private sealed record DashboardTool(string Key, string Title,
        string Description, string Icon);
    /// <summary>
    /// Welcome and Recent each have their own panel; NewProject and Tools share the tool panel.
    /// </summary>
    private enum HubPage
    {
        Welcome,
        NewProject,
        Tools,
        Recent
    }
}
