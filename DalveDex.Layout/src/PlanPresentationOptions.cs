namespace DalveDex.Layout;

/// <summary>Text-casing options applied to rendered plan labels.</summary>
public enum PlanTextCase { Original, Uppercase, Lowercase, SentenceCase }

/// <summary>How legs are displayed: labels on the plan, a bearings/distances table, both, or none.</summary>
public enum PlanLegDisplay { Labels, Table, Both, None }
