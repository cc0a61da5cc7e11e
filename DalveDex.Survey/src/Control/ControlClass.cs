namespace DalveDex.Survey.Control;

/// <summary>The working class of a control point: its order, family and normalized name.</summary>
public sealed record ControlClass(ControlOrder Order, string Family, string NormalizedName)
{
    /// <summary>The map symbol for the control point's order.</summary>
    public string Symbol => ControlClassification.SymbolFor(Order);
}
