using System.Windows;
using DalveDex.Desktop.ViewModels;
using DalveDex.Layout;

namespace DalveDex.Desktop.Views;

/// <summary>
/// Chooses the font, and where styles are given the bold and italic, of each kind of drawn text.
/// </summary>
public partial class TypographyWindow : Window
{
    private readonly List<RoleRow> rows;

    /// <param name="fonts">The family chosen for each role; a role left out uses the template's font.</param>
    /// <param name="styles">The bold and italic of each role, or null when only fonts are chosen.</param>
    /// <param name="resetSymbologyToDefaults">Named by the control survey's call, which hands none; nothing is offered for it.</param>
    public TypographyWindow(
        IReadOnlyDictionary<PlanFontRole, string> fonts,
        IReadOnlyDictionary<PlanFontRole, PlanTextStyle>? styles = null,
        Action? resetSymbologyToDefaults = null)
    {
        ArgumentNullException.ThrowIfNull(fonts);
        InitializeComponent();
        WindowPlacement.Attach(this);
        var families = SurveyPlanViewModel.InstalledFonts;
        rows = [.. Enum.GetValues<PlanFontRole>().Select(role => new RoleRow
        {
            Role = role,
            Families = families,
            Font = fonts.TryGetValue(role, out var family) ? family : string.Empty,
            Bold = styles?.GetValueOrDefault(role)?.Bold == true,
            Italic = styles?.GetValueOrDefault(role)?.Italic == true,
            StyleVisibility = styles is null ? Visibility.Collapsed : Visibility.Visible,
        })];
        RoleList.ItemsSource = rows;
    }

    /// <summary>The family for each role that has one, once OK is pressed.</summary>
    public IReadOnlyDictionary<PlanFontRole, string> Result { get; private set; } = new Dictionary<PlanFontRole, string>();

    /// <summary>The roles set bold or italic, once OK is pressed.</summary>
    public IReadOnlyDictionary<PlanFontRole, PlanTextStyle> Styles { get; private set; } = new Dictionary<PlanFontRole, PlanTextStyle>();

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        Result = rows.Where(static r => !string.IsNullOrWhiteSpace(r.Font))
            .ToDictionary(static r => r.Role, static r => r.Font.Trim());
        // Unticked is left to the template (null), as the saved plan settings record only B and I.
        Styles = rows.Where(static r => r.Bold || r.Italic)
            .ToDictionary(static r => r.Role, static r => new PlanTextStyle(r.Bold ? true : null, r.Italic ? true : null));
        DialogResult = true;
    }

    /// <summary>One kind of drawn text as the window edits it.</summary>
    private sealed class RoleRow
    {
        public PlanFontRole Role { get; init; }
        public IReadOnlyList<string> Families { get; init; } = [];
        public string Font { get; set; } = string.Empty;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public Visibility StyleVisibility { get; init; }
    }
}
