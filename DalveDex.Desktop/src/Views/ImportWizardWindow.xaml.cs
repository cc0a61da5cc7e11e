using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DalveDex.Desktop.ViewModels;
using Microsoft.Win32;

namespace DalveDex.Desktop.Views;

/// <summary>The coordinate file import: file, column roles, preview, issues, CRS and options.</summary>
public partial class ImportWizardWindow : Window
{
    private readonly ImportWizardViewModel viewModel;

    public ImportWizardWindow(ImportWizardViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.viewModel = viewModel;
        DataContext = viewModel;
        // The preview rows are lists of fields, so one column per file column is built whenever
        // the file's columns change.
        viewModel.Columns.CollectionChanged += OnColumnsChanged;
        Closed += (_, _) => viewModel.Columns.CollectionChanged -= OnColumnsChanged;
        OnColumnsChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    private void OnColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Preview.Columns.Clear();
        foreach (var column in viewModel.Columns)
        {
            Preview.Columns.Add(new DataGridTextColumn
            {
                Header = column.Header,
                Binding = new Binding($"[{column.Index}]") { Mode = BindingMode.OneWay },
            });
        }
    }

    private void OnChooseClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a coordinate file",
            Filter = "Coordinate files (*.csv;*.txt;*.tsv;*.dat;*.xyz)|*.csv;*.txt;*.tsv;*.dat;*.xyz|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        // A file that cannot be read leaves the wizard as it was and says why.
        if (viewModel.Load(dialog.FileName) is { } problem)
            MessageBox.Show(this, problem, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void OnImportClicked(object sender, RoutedEventArgs e)
    {
        if (viewModel.CanImport) DialogResult = true;
    }
}
