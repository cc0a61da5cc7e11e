namespace DalveDex.Survey;

/// <summary>
/// The response a plotted area owes its sender: its <see cref="PlotOutcome"/> and
/// the message that goes with it.
/// </summary>
public sealed record PlotResponse(PlotOutcome Outcome, string Message);
