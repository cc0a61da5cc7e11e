using System.Windows;
using DalveDex.Desktop.ViewModels;

namespace DalveDex.Desktop.Views;

/// <summary>Reviews the stated and suggested ties between the control and the survey; Apply returns true.</summary>
public partial class ControlConnectionsWindow : Window
{
    public ControlConnectionsWindow(ControlConnectionsViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        WindowPlacement.Attach(this);
        DataContext = viewModel;
    }

    private void OnApplyClicked(object sender, RoutedEventArgs e) => DialogResult = true;
}
