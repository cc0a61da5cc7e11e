/*
 * Shows a coordinate conversion view model in a window, using it as the binding data context and
 * forwarding each button click to one of its conversion or copy methods.
 */
using System.Windows;
using DalveDex.Desktop.ViewModels;

namespace DalveDex.Desktop.Views;

public partial class CoordinateConversionWindow : Window
{
    private readonly CoordinateConversionViewModel viewModel;

    /// <summary>
    /// The parameterless form supplies a copy action that writes the given text to the system
    /// clipboard.
    /// </summary>
    public CoordinateConversionWindow()
        : this(new CoordinateConversionViewModel(text => Clipboard.SetText(text)))
    {
    }

    public CoordinateConversionWindow(CoordinateConversionViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        InitializeComponent();
        WindowPlacement.Attach(this);
        this.viewModel = viewModel;
        DataContext = viewModel;
    }

    private void OnCopyClicked(object sender, RoutedEventArgs e) => viewModel.CopyResult();

    private void OnConvertToClicked(object sender, RoutedEventArgs e) => viewModel.ConvertToOutput();

    private void OnConvertFromClicked(object sender, RoutedEventArgs e) => viewModel.ConvertFromOutput();

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();
}
