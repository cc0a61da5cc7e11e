namespace DalveDex.Layout;

/// <summary>Where the control inset is placed on the plan.</summary>
public enum ControlInsetPosition
{
    /// <summary>
    /// Automatic leaves the choice to the layout code, while Custom means a caller-supplied
    /// position.
    /// </summary>
    Automatic,
    Top,
    Bottom,
    Left,
    Right,
    /// <summary>
    /// Band is listed apart from the edges and corners, so it is a placement of its own kind.
    /// </summary>
    Band,
    BottomRight,
    BottomLeft,
    TopRight,
    TopLeft,
    /// <summary>
    /// Custom should remain the last member, so that the fixed positions stay together before it.
    /// </summary>
    Custom,
}

/// <summary>Size of the control inset.</summary>
public enum ControlInsetSize { Fit, Small, Medium, Large, Custom }

/// <summary>How control leader text is aligned.</summary>
public enum ControlLeaderAlignment { Horizontal, FollowLeader, FollowSurveyLine, Manual }

/// <summary>How coordinate ties are drawn.</summary>
public enum CoordinateTieStyle { Angled, Horizontal, TwoSegment, Stacked, Traditional, Reference, TwoAxis, Margin }

/// <summary>Frame shape drawn around a key plan.</summary>
public enum KeyPlanFrameShape { Rectangle, RoundedRectangle, FittedPolygon, None }

/// <summary>Ink category for scene entities.</summary>
public enum SceneInk { Ink, Parcel, Control }
