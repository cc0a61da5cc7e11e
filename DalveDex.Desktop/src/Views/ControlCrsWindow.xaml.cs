using System.Windows;
using DalveDex.Data.Import;

namespace DalveDex.Desktop.Views;

/// <summary>
/// Shows control stations whose coordinate system is not the project's and asks whether to
/// transform them, keep the numbers as written, or add nothing.
/// </summary>
public partial class ControlCrsWindow : Window
{
    public ControlCrsWindow(ControlCrsReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        InitializeComponent();
        WindowPlacement.Attach(this);
        ReportText.Text = report.Describe();
        // Transforming is offered only when every group has a verified plan, so no station is
        // silently left in its own system.
        TransformButton.IsEnabled = report.CanTransformAll;
    }

    /// <summary>What the surveyor chose; Cancel until a button other than Cancel is pressed.</summary>
    public ControlCrsDecision Decision { get; private set; } = ControlCrsDecision.Cancel;

    private void OnTransformClicked(object sender, RoutedEventArgs e)
    {
        Decision = ControlCrsDecision.Transform;
        DialogResult = true;
    }

    private void OnKeepClicked(object sender, RoutedEventArgs e)
    {
        Decision = ControlCrsDecision.KeepAsWritten;
        DialogResult = true;
    }
}
