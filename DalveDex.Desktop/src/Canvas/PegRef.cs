using DalveDex.Survey.Control;

namespace DalveDex.Desktop.Canvas;

/// <summary>
/// 돌려놓기 참조 — 어떤 측선(RouteLeg)의 몇 번째 측점에 돌려놓았는지.
/// </summary>
public readonly record struct PegRef(RouteLeg Leg, int Index);
