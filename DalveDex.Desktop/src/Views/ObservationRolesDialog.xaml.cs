using System.Windows;
using DalveDex.Desktop.ViewModels;

namespace DalveDex.Desktop.Views;

/// <summary>Asks which traverse leg is the initial bearing and which the point of origin.</summary>
public partial class ObservationRolesDialog : Window
{
    public ObservationRolesDialog(IReadOnlyList<string> legChoices)
    {
        ArgumentNullException.ThrowIfNull(legChoices);
        InitializeComponent();
        WindowPlacement.Attach(this);
        // "(none)" leaves a role unset.
        IReadOnlyList<string> choices = [ControlSurveyViewModel.None, .. legChoices];
        InitialBearingBox.ItemsSource = choices;
        PointOfOriginBox.ItemsSource = choices;
        InitialBearingBox.SelectedIndex = 0;
        PointOfOriginBox.SelectedIndex = 0;
    }

    /// <summary>The I.B leg as "from → to", or null.</summary>
    public string? InitialBearing { get; private set; }

    /// <summary>The P.O leg as "from → to", or null.</summary>
    public string? PointOfOrigin { get; private set; }

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        var bearing = InitialBearingBox.SelectedItem as string;
        var origin = PointOfOriginBox.SelectedItem as string;
        InitialBearing = bearing == ControlSurveyViewModel.None ? null : bearing;
        PointOfOrigin = origin == ControlSurveyViewModel.None ? null : origin;
        // One leg cannot be both; the view model refuses that.
        if (InitialBearing is not null && InitialBearing == PointOfOrigin)
        {
            Problem.Text = "The initial bearing and the point of origin must be different legs.";
            return;
        }
        DialogResult = true;
    }
}
