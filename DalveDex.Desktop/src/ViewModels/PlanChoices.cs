namespace DalveDex.Desktop.ViewModels;

using DalveDex.Layout;

/// <summary>A leg-details display mode, chosen by the user from the Plan tab.</summary>
public sealed record LegDisplayChoice(PlanLegDisplay Mode, string Title)
{
    /// <summary>The mode's label in the combo box.</summary>
    public override string ToString() => Title;
}

/// <summary>A suggested position and scale for a control-sheet key map.</summary>
public sealed record ControlMapSuggestion(ControlInsetPosition Position, double ScaleDenominator, string Description)
{
    /// <summary>The combo-box label.</summary>
    public override string ToString() => Description;
}

/// <summary>A spreadsheet template choice: a built-in sheet, or a saved custom one.</summary>
public sealed record SheetTemplateChoice(string Name, DalveDex.Layout.Templates.SheetTemplate? Template)
{
    /// <summary>The shipped sheet that is never itself "modified".</summary>
    public static SheetTemplateChoice BuiltIn { get; } = new("BRIDADEX built-in sheet", null);

    /// <summary>The combo-box label.</summary>
    public override string ToString() => this.Name;
}
