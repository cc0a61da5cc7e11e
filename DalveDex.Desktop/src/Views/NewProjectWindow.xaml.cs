using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DalveDex.Data.Project;
using DalveDex.Desktop.ViewModels;
using DalveDex.Layout;

namespace DalveDex.Desktop.Views;

/// <summary>
/// Asks for a new project's name, file, title details, coordinate system and paper before the
/// shell creates it. The workflow chosen on the hub only sets the heading and is handed back.
/// </summary>
public partial class NewProjectWindow : Window
{
    /// <summary>
    /// Set once the surveyor picks a file through Browse, after which typing a name no longer
    /// replaces the path box.
    /// </summary>
    private bool pathChosen;

    public NewProjectWindow(string workflow)
    {
        InitializeComponent();
        WindowPlacement.Attach(this);
        Workflow = workflow;
        Heading.Text = workflow switch
        {
            "composite" => "New composite plan project",
            "estate" => "New estate layout project",
            "control-survey" => "New control mapping project",
            _ => "New survey plan project",
        };
        CrsBox.Text = Crs;
        PaperBox.ItemsSource = SurveyPlanViewModel.PaperNames;
        PaperBox.SelectedItem = PaperSize.A3.Name;
        OrientationBox.ItemsSource = SurveyPlanViewModel.Orientations;
        OrientationBox.SelectedItem = PageOrientation.Portrait;
        // Formatted in the current culture so that OnCreateClicked parses them back the same way.
        CustomWidthBox.Text = new PlanSettings().CustomWidthMillimetres.ToString(CultureInfo.CurrentCulture);
        CustomHeightBox.Text = new PlanSettings().CustomHeightMillimetres.ToString(CultureInfo.CurrentCulture);
        PathBox.Text = DefaultPath(string.Empty);
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>The hub workflow the project was started from.</summary>
    public string Workflow { get; }

    public string ProjectName { get; private set; } = string.Empty;

    /// <summary>The full path of the .geoproj file to create.</summary>
    public string ProjectPath { get; private set; } = string.Empty;

    /// <summary>The chosen coordinate reference system's name, or "Not set".</summary>
    public string Crs { get; private set; } = "Not set";

    /// <summary>The title and sheet details the project's plans start from.</summary>
    public PlanSettings Plan { get; private set; } = new();

    /// <summary>Projects go under Documents\BRIDADEX until the surveyor picks another file.</summary>
    private static string DefaultPath(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ProductInfo.Name,
        ProjectStore.GetDefaultProjectFileName(name, "Survey"));

    private void OnNameChanged(object sender, TextChangedEventArgs e)
    {
        // This runs on every keystroke, so the default path always follows the trimmed name until
        // a file is chosen.
        if (!pathChosen) PathBox.Text = DefaultPath(NameBox.Text.Trim());
    }

    private void OnBrowseClicked(object sender, RoutedEventArgs e)
    {
        var current = PathBox.Text.Trim();
        // The dialog opens in the current folder only if that folder exists. Otherwise
        // InitialDirectory is null and the dialog picks its own.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "New project file",
            Filter = "BRIDADEX projects (*.geoproj)|*.geoproj",
            DefaultExt = ".geoproj",
            AddExtension = true,
            FileName = Path.GetFileName(current),
            InitialDirectory = Path.GetDirectoryName(current) is { Length: > 0 } folder && Directory.Exists(folder) ? folder : null,
        };
        if (dialog.ShowDialog(this) != true) return;
        PathBox.Text = dialog.FileName;
        pathChosen = true;
    }

    private void OnChooseCrsClicked(object sender, RoutedEventArgs e)
    {
        var picker = new CrsPickerWindow(Crs, true) { Owner = this };
        if (picker.ShowDialog() != true || picker.Result is not { } chosen) return;
        Crs = chosen.Name;
        CrsBox.Text = Crs;
    }

    private void OnPaperChanged(object sender, SelectionChangedEventArgs e) =>
        CustomPaper.Visibility = PaperBox.SelectedItem as string == SurveyPlanViewModel.CustomPaperName
            ? Visibility.Visible : Visibility.Collapsed;

    private void OnCreateClicked(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        var path = PathBox.Text.Trim();
        if (name.Length == 0) { Problem.Text = "Give the project a name."; return; }
        // Relative and drive-relative paths are refused, so the project never lands relative to
        // the working directory.
        if (path.Length == 0 || !Path.IsPathFullyQualified(path)) { Problem.Text = "Choose where the project file goes."; return; }
        // The extension is added before the existence check, so typing "x" still catches an
        // existing "x.geoproj".
        if (!path.EndsWith(".geoproj", StringComparison.OrdinalIgnoreCase)) path += ".geoproj";
        if (File.Exists(path)) { Problem.Text = "A file already exists at " + path + ". Choose another name or file."; return; }
        // The defaults stay in width and height unless the paper is custom. Short-circuiting means
        // TryParse only overwrites them in that case.
        var defaults = new PlanSettings();
        var width = defaults.CustomWidthMillimetres;
        var height = defaults.CustomHeightMillimetres;
        var paper = PaperBox.SelectedItem as string ?? PaperSize.A3.Name;
        if (paper == SurveyPlanViewModel.CustomPaperName
            && (!double.TryParse(CustomWidthBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out width)
                || !double.TryParse(CustomHeightBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out height)
                || width <= 0 || height <= 0))
        {
            Problem.Text = "Type the custom paper's width and height in millimetres.";
            return;
        }
        // These are assigned only after every check passes, so a refused attempt leaves the
        // earlier values in place.
        ProjectName = name;
        ProjectPath = path;
        // Settings not listed here keep their PlanSettings defaults. Orientation is stored by its
        // enum name.
        Plan = defaults with
        {
            ProjectName = name,
            Client = ClientBox.Text.Trim(),
            Location = LocationBox.Text.Trim(),
            Surveyor = SurveyorBox.Text.Trim(),
            Paper = paper,
            Orientation = (OrientationBox.SelectedItem as PageOrientation? ?? PageOrientation.Portrait).ToString(),
            CustomWidthMillimetres = width,
            CustomHeightMillimetres = height,
        };
        DialogResult = true;
    }
}
