namespace DalveDex.Layout;

/// Identifies a plan text role for per-role font/colour/halo styling.
public enum PlanFontRole { Header, Owner, PointLabel, Bearing, Distance, Road, Origin, Area, Scale, Coordinate }
