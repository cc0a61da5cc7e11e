namespace DalveDex.Desktop.Canvas;

/// <summary>One line in a property group.</summary>
public sealed record PropertyLine(string Label, string Value, bool IsEmphasised = false);

/// <summary>A titled group of properties describing a map object.</summary>
public sealed record PropertyGroup(string Title, IReadOnlyList<PropertyLine> Lines);
