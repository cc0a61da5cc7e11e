using System.Windows;

namespace DalveDex.Desktop.Views;

/// <summary>A one-line question, for the few answers the plan library needs as text.</summary>
public partial class TextInputWindow : Window
{
    public TextInputWindow(string title, string prompt, string initial)
    {
        InitializeComponent();
        WindowPlacement.Attach(this);
        Title = title;
        Prompt.Text = prompt;
        Answer.Text = initial;
        // Focus and select once loaded, so typing replaces the suggested text.
        Loaded += (_, _) =>
        {
            Answer.Focus();
            Answer.SelectAll();
        };
    }

    /// <summary>What was typed.</summary>
    public string Value => Answer.Text.Trim();

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        // Blank input keeps the dialog open instead of returning an empty name.
        if (Value.Length > 0) DialogResult = true;
    }
}
