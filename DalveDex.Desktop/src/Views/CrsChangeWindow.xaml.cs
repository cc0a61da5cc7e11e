/*
 * Asks whether changing the project's CRS should transform the stored coordinates or only relabel
 * them. The constructor shows the plan's source and target names, disables the transform option
 * when the plan is unavailable, and fills the summary. Switching the option refreshes the summary
 * and a preview of converted rows. Continue reports the choice through Transform and closes the
 * dialog with DialogResult true.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using DalveDex.CRS;
using DalveDex.Data.Crs;

namespace DalveDex.Desktop.Views;

public partial class CrsChangeWindow : Window
{
    private readonly TransformationPlan plan;
    private readonly IReadOnlyList<(string Id, DalveDex.Geometry.Coordinate Position)> coordinates;
    /// <summary>
    /// Number of decimal places shown in the preview columns.
    /// </summary>
    private readonly int decimals;

    public CrsChangeWindow(
        TransformationPlan plan,
        IReadOnlyList<(string Id, DalveDex.Geometry.Coordinate Position)> coordinates,
        int decimals)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(coordinates);

        InitializeComponent();
        WindowPlacement.Attach(this);
        this.plan = plan;
        this.coordinates = coordinates;
        this.decimals = decimals;

        CurrentText.Text = plan.SourceName;
        NewText.Text = plan.TargetName;

        if (!plan.IsAvailable)
        {
            TransformOption.IsEnabled = false;
        }

        UpdateSummary();
    }

    /// <summary>True when the user chose to convert the coordinates; false to keep the numbers.</summary>
    public bool Transform { get; private set; }

    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // Skips calls raised while the window is still being built, when Summary or the plan may
        // not be set yet.
        if (IsInitialized && Summary is not null)
        {
            UpdateSummary();
        }
    }

    private void UpdateSummary()
    {
        var convert = TransformOption.IsChecked == true;
        Preview.Visibility = convert ? Visibility.Visible : Visibility.Collapsed;

        // When no transformation is possible, the reason is shown whichever option is checked,
        // since keeping the numbers is the only choice left.
        if (!plan.IsAvailable)
        {
            Summary.Text = "Transformation is not possible: " + plan.UnavailableReason
                + "\nYou can still keep the existing numbers and declare them to be on the new CRS.";
            return;
        }

        if (!convert)
        {
            Summary.Text = "No coordinate will change. Only the project's CRS label changes. "
                + "Choose this only when the numbers are already on the new CRS.";
            return;
        }

        // A null AccuracyMetres is reported as the same datum. For example, 2.36 metres formats as
        // "2.4" with the 0.# pattern.
        var accuracy = plan.AccuracyMetres is { } metres
            ? "\nStated accuracy of the datum transformation: about " + metres.ToString("0.#", CultureInfo.CurrentCulture)
              + " m. It is not suitable for cadastral boundary work."
            : "\nSame datum: the result is exact to well under a millimetre.";

        Summary.Text = $"{coordinates.Count} coordinates will be transformed using: {plan.Summary}.{accuracy}"
            + "\nElevations are not changed. Bearing/distance annotation is recomputed. "
            + "The change is recorded in the project's CRS history.";

        // A decimals value of 3 gives format F3, so 1234.5 shows as 1234.500. The current culture
        // sets the decimal separator.
        var format = "F" + decimals.ToString(CultureInfo.InvariantCulture);
        Preview.ItemsSource = ProjectCrsTransformer.Preview(plan, coordinates, 50)
            .Select(r => new
            {
                r.Id,
                CurrentEasting = r.CurrentEasting.ToString(format, CultureInfo.CurrentCulture),
                CurrentNorthing = r.CurrentNorthing.ToString(format, CultureInfo.CurrentCulture),
                NewEasting = r.NewEasting.ToString(format, CultureInfo.CurrentCulture),
                NewNorthing = r.NewNorthing.ToString(format, CultureInfo.CurrentCulture)
            })
            .ToList();
    }

    private void OnContinueClicked(object sender, RoutedEventArgs e)
    {
        // Transform is false whenever the plan is unavailable, whatever the option shows.
        Transform = TransformOption.IsChecked == true && plan.IsAvailable;
        DialogResult = true;
    }
}
