using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using DalveDex.Desktop.ViewModels;
using DalveDex.Infrastructure;
using Microsoft.Win32;

namespace DalveDex.Desktop.Views;

/// <summary>Exports a composed plan to PDF, DXF, KML, KMZ or PNG through its view model.</summary>
public partial class ExportWindow : Window
{
    private readonly ExportViewModel viewModel;

    public ExportWindow(ExportViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.viewModel = viewModel;
        DataContext = viewModel;
        // The DXF preferences come from, and go back to, the user's settings file.
        viewModel.UseSettings(AppPaths.CreateDefault().Settings);
        viewModel.ConfirmReplace = path => MessageBox.Show(this,
            path + " already exists. Replace it?", "Export plan",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    private void OnBrowseClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export plan",
            Filter = viewModel.FileFilter,
            FileName = System.IO.Path.GetFileName(viewModel.OutputPath ?? string.Empty),
            InitialDirectory = System.IO.Path.GetDirectoryName(viewModel.OutputPath ?? string.Empty) ?? string.Empty,
            OverwritePrompt = false,
        };
        if (dialog.ShowDialog(this) == true)
        {
            viewModel.OutputPath = dialog.FileName;
        }
    }

    private async void OnExportClicked(object sender, RoutedEventArgs e)
    {
        OpenNote.Text = string.Empty;
        if (await viewModel.ExportAsync() is { } result)
        {
            OpenNote.Text = viewModel.OpenAfterExport(result, Launch);
        }
    }

    /// <summary>Opens a file in the application Windows has registered for it; false when there is none.</summary>
    private static bool Launch(string path)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}
