namespace DalveDex.Layout;

/// <summary>
/// Each member selects a different sheet layout; the names alone do not show how they differ, so
/// treat the list as closed.
/// </summary>
public enum PlanComposition { TitleBlock, ChartingHeader, KeyPlanSheet }

public enum RoadPlacement { Centreline, OnEdge }

public enum RoadStatus { Existing, Proposed }

public enum PlanFeatureKind { Road, Street, AccessRoad, AdjoiningProperty, Other }

public enum AreaUnit { SquareMetres, Hectares, Acres }

public enum BearingFormat { DegreesMinutesSeconds, DecimalDegrees, Quadrantal }

public enum BearingResolution { Seconds, Minutes }

/// <summary>
/// Point is a typographic unit, unlike the other members, which are physical lengths.
/// </summary>
public enum LengthUnit { Millimetre, Centimetre, Metre, Inch, Point }

public enum LegAnnotationStyle { Inline, SplitBearing }
