using System.Windows;
using DalveDex.Desktop.ViewModels;
using DalveDex.Survey.Control;

namespace DalveDex.Desktop.Views;

/// <summary>Adds or edits one control station: its identifier, position and station-sheet description.</summary>
public partial class ControlPointWindow : Window
{
    private readonly ControlPointViewModel viewModel;

    public ControlPointWindow(ControlPointViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.viewModel = viewModel;
        DataContext = viewModel;
        Loaded += (_, _) =>
        {
            IdBox.Focus();
            IdBox.SelectAll();
        };
    }

    /// <summary>The station the dialog describes, once OK has been pressed on a complete one.</summary>
    public ControlPoint? Result { get; private set; }

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        // An incomplete station keeps the dialog open with the view model's message showing.
        Result = viewModel.Build();
        if (Result is not null) DialogResult = true;
    }
}
