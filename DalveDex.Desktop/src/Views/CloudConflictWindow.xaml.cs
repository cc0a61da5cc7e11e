using System.Globalization;
using System.IO;
using System.Windows;
using DalveDex.Cloud;

namespace DalveDex.Desktop.Views;

/// <summary>
/// Asks how to settle a project changed both here and in the cloud. Nothing is overwritten here;
/// the shell acts on <see cref="Result"/>, which stays <see cref="ConflictChoice.Later"/> when the
/// window is closed without a choice.
/// </summary>
public partial class CloudConflictWindow : Window
{
    public CloudConflictWindow(string file, CloudVersion head)
    {
        ArgumentNullException.ThrowIfNull(head);
        InitializeComponent();
        WindowPlacement.Attach(this);
        Heading.Text = Path.GetFileNameWithoutExtension(file) + " was changed on this computer and in the cloud.";
        Details.Text = string.Format(CultureInfo.CurrentCulture,
            "The cloud's newest version ({0}) was saved on {1:g} by {2}.",
            head.Version, head.CreatedAt.ToLocalTime(), string.IsNullOrWhiteSpace(head.Device) ? "another computer" : head.Device);
    }

    /// <summary>What the surveyor chose.</summary>
    public ConflictChoice Result { get; private set; } = ConflictChoice.Later;

    private void OnChoice(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string tag && Enum.TryParse<ConflictChoice>(tag, out var choice))
        {
            Result = choice;
            DialogResult = true;
        }
    }
}
