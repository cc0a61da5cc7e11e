namespace DalveDex.Layout;

/// Orientation for a plan page.
public enum PageOrientation { Portrait, Landscape, Automatic }

/// Where the title block is placed on the page.
public enum TitleBlockPlacement { RightColumn, BottomStrip, None }

/// Where the north arrow is placed on the page.
public enum NorthArrowPlacement { TopRight, TopLeft, BottomRight, BottomLeft, None, TopCentre }

/// Plan colour appearance.
public enum PlanAppearance { Blue, Normal }
