using System.Windows;
using DalveDex.Desktop.ViewModels;

namespace DalveDex.Desktop.Views;

/// <summary>Converts Nigeria National Origin (NNO) grid figures to UTM, like the coordinate conversion window.</summary>
public partial class NnoConversionWindow : Window
{
    private readonly NnoConversionViewModel viewModel;

    /// <summary>Results are copied to the system clipboard.</summary>
    public NnoConversionWindow()
    {
        InitializeComponent();
        WindowPlacement.Attach(this);
        viewModel = new NnoConversionViewModel(text => Clipboard.SetText(text));
        DataContext = viewModel;
    }

    private void OnCopyClicked(object sender, RoutedEventArgs e) => viewModel.CopyResult();

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();
}
