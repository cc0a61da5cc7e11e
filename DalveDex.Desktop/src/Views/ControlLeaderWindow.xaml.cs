using System.Globalization;
using System.Windows;
using DalveDex.Layout;

namespace DalveDex.Desktop.Views;

/// <summary>Edits the leader of one control-map annotation: text alignment and angle, the tip and the bend.</summary>
public partial class ControlLeaderWindow : Window
{
    public ControlLeaderWindow(ControlLeaderEdit edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        InitializeComponent();
        WindowPlacement.Attach(this);
        AlignmentBox.ItemsSource = Enum.GetValues<ControlLeaderAlignment>();
        AlignmentBox.SelectedItem = edit.Alignment;
        DegreesBox.Text = edit.Degrees.ToString(CultureInfo.CurrentCulture);
        TipBox.Text = edit.TipFraction.ToString(CultureInfo.CurrentCulture);
        BendXBox.Text = edit.BendX.ToString(CultureInfo.CurrentCulture);
        BendYBox.Text = edit.BendY.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>The leader as edited, once OK has been pressed on valid values.</summary>
    public ControlLeaderEdit? Edit { get; private set; }

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        // The same ranges ControlLeaderEdit.Read accepts, so a stored edit always reads back.
        if (!Read(DegreesBox.Text, -360, 360, out var degrees)) { Problem.Text = "The angle must be a number from -360 to 360."; return; }
        if (!Read(TipBox.Text, 0, 1, out var tip)) { Problem.Text = "The leader tip must be a number from 0 to 1."; return; }
        if (!Read(BendXBox.Text, -2000, 2000, out var bendX) || !Read(BendYBox.Text, -2000, 2000, out var bendY))
        {
            Problem.Text = "The bend must be numbers from -2000 to 2000.";
            return;
        }
        Edit = new ControlLeaderEdit((ControlLeaderAlignment)AlignmentBox.SelectedItem, degrees, tip, bendX, bendY);
        DialogResult = true;
    }

    private static bool Read(string text, double min, double max, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
        && double.IsFinite(value) && value >= min && value <= max;
}
