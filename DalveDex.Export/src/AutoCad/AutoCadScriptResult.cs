namespace DalveDex.Export.AutoCad;

/// <summary>What a script left behind, and how to tell the export finished.</summary>
public sealed record AutoCadScriptResult(string ScriptPath, string DrawingPath, string MarkerPath, int EntityCount);
