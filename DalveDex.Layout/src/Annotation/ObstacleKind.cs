using DalveDex.Geometry;

namespace DalveDex.Layout.Annotation;

/// <summary>The kind of an obstacle considered during label placement.</summary>
public enum ObstacleKind { Line, Leader, Symbol, Text }
