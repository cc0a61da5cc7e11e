namespace DalveDex.Data.Project;

/// <summary>Saved plan-sheet layout and title-block values for one project.</summary>
public sealed record PlanSettings
{
    /// <summary>Project name.</summary>
    public string ProjectName { get; init; } = string.Empty;

    /// <summary>Client's name.</summary>
    public string Client { get; init; } = string.Empty;

    /// <summary>Town, location, or local government area.</summary>
    public string Town { get; init; } = string.Empty;

    /// <summary>Built-in or browser-local custom page-size identifier.</summary>
    public string Template { get; init; } = string.Empty;

    /// <summary>Standard paper-size name.</summary>
    public string Paper { get; init; } = string.Empty;

    /// <summary>Custom page width in millimetres.</summary>
    public double CustomWidthMillimetres { get; init; } = 300;

    /// <summary>Custom page height in millimetres.</summary>
    public double CustomHeightMillimetres { get; init; } = 500;

    /// <summary>Selected or custom paper orientation.</summary>
    public string Orientation { get; init; } = string.Empty;

    /// <summary>Early printed or editable scale selection.</summary>
    public string Scale { get; init; } = "Automatic";
    /// <summary>Owner shown on the plan sheet.</summary>
    public string Owner { get; init; } = string.Empty;
    /// <summary>Street shown on the plan sheet.</summary>
    public string Street { get; init; } = string.Empty;
    /// <summary>Location or suburb shown on the plan sheet.</summary>
    public string Location { get; init; } = string.Empty;
    /// <summary>Municipality shown on the plan sheet.</summary>
    public string LocalGovernment { get; init; } = string.Empty;
    /// <summary>State or territory shown on the plan sheet.</summary>
    public string State { get; init; } = string.Empty;
    /// <summary>Surveyor's name or registration detail.</summary>
    public string Surveyor { get; init; } = string.Empty;
    /// <summary>Survey firm shown on the plan.</summary>
    public string SurveyFirm { get; init; } = string.Empty;
    /// <summary>Plan number or title.</summary>
    public string PlanNumber { get; init; } = string.Empty;
    /// <summary>Horizontal sheet offset in millimetres.</summary>
    public double OffsetXMillimetres { get; init; }
    /// <summary>Vertical sheet offset in millimetres.</summary>
    public double OffsetYMillimetres { get; init; }
    /// <summary>Centroid, first point or map-centre reference setting.</summary>
    public string ReferencePoint { get; init; } = string.Empty;
    /// <summary>Optional plan-wide minimum text height in millimetres.</summary>
    public double? TextHeight { get; init; }
    /// <summary>Keeps the north arrow aligned to celestial north.</summary>
    public bool AlignNorthArrow { get; init; } = true;
    /// <summary>Short leader gap in millimetres from traverse point to coordinate callout.</summary>
    public double CoordinateLeaderGapMillimetres { get; init; } = 3;
    /// <summary>Labelled leader style for coordinate callouts.</summary>
    public string CoordinateTieStyle { get; init; } = "Angled";
    /// <summary>Named consultant plan appearance preset.</summary>
    public string PlanAppearance { get; init; } = string.Empty;

    /// <summary>Inset staging mode.</summary>
    public string PlanMode { get; init; } = string.Empty;

    /// <summary>Preferred inset corner when automatic staging applies.</summary>
    public string InsetPosition { get; init; } = "Automatic";
    /// <summary>Built-in standard sheet template identifier, or none.</summary>
    public string? SheetTemplateId { get; init; }
    /// <summary>Canned north-arrow style identifier (built-in gallery id or operator library id).</summary>
    public string? NorthArrowStyle { get; init; }
    /// <summary>Surveyor registration shown on title block. Empty falls back to Surveyor.</summary>
    public string Registration { get; init; } = string.Empty;
    /// <summary>Purpose or title of the plan.</summary>
    public string Purpose { get; init; } = string.Empty;
    /// <summary>Who drafted the plan.</summary>
    public string DrawnBy { get; init; } = string.Empty;
    /// <summary>Who surveyed the plan.</summary>
    public string SurveyedBy { get; init; } = string.Empty;
    /// <summary>Firm registration: ACN/ABN/consultancy number. Separate from Client.</summary>
    public string FirmRegistration { get; init; } = string.Empty;
    /// <summary>Job or project number on the plan grid.</summary>
    public string ProjectNumber { get; init; } = string.Empty;
    /// <summary>Control-map frame style.</summary>
    public string ControlMapFrame { get; init; } = "Rectangle";
    /// <summary>Control-map sheet x in millimetres from page origin.</summary>
    public double ControlMapXMillimetres { get; init; }
    /// <summary>Control-map sheet y in millimetres from page origin.</summary>
    public double ControlMapYMillimetres { get; init; }
    /// <summary>When true (default) scale drags move scale-bar and title-block together.</summary>
    public bool TitleBlockLinksScaleBar { get; init; } = true;
    /// <summary>Scale-bar sheet x in millimetres.</summary>
    public double ScaleBarXMillimetres { get; init; }
    /// <summary>Scale-bar sheet y in millimetres.</summary>
    public double ScaleBarYMillimetres { get; init; }
    /// <summary>Scale-bar style: Single, Alternating or Hatched.</summary>
    public string? ScaleBarStyle { get; init; }
    /// <summary>Scale-bar segment count.</summary>
    public int ScaleBarSegments { get; init; }
    /// <summary>Title-block sheet x in millimetres; negative means unset.</summary>
    public double TitleBlockXMillimetres { get; init; }
    /// <summary>Title-block sheet y in millimetres; negative means unset.</summary>
    public double TitleBlockYMillimetres { get; init; }
    /// <summary>Leg table mode: Labels, Angles or None.</summary>
    public string LegDisplay { get; init; } = "Labels";
    /// <summary>Shows coordinate callouts next to traverse points.</summary>
    public bool ShowCoordinateCallouts { get; init; } = true;
    /// <summary>Leg-table sheet x in millimetres; negative means unset.</summary>
    public double LegTableXMillimetres { get; init; }
    /// <summary>Leg-table sheet y in millimetres; negative means unset.</summary>
    public double LegTableYMillimetres { get; init; }
    /// <summary>Leg-table text height in millimetres; null means auto.</summary>
    public double? LegTableTextHeightMillimetres { get; init; }
    /// <summary>Shows the reference-coordinate label on the sheet.</summary>
    public bool ShowReferenceCoordinate { get; init; }
    /// <summary>Control point used as the sheet reference coordinate.</summary>
    public string? ReferenceCoordinatePoint { get; init; }
    /// <summary>Reference-coordinate x in millimetres.</summary>
    public double ReferenceCoordinateXMillimetres { get; init; }
    /// <summary>Reference-coordinate y in millimetres.</summary>
    public double ReferenceCoordinateYMillimetres { get; init; }
    /// <summary>When true (default) reference text follows the leg table on drag.</summary>
    public bool ReferenceFollowsTable { get; init; } = true;
    /// <summary>Nearest control reference label for source portfolio parity.</summary>
    public string? ReferenceControl { get; init; }
    /// <summary>Inset panel size preset: Small, Medium, Large or Custom.</summary>
    public string InsetSize { get; init; } = "Large";

    /// <summary>Inset panel width in millimetres.</summary>
    public double InsetWidthMillimetres { get; init; } = 150;

    /// <summary>Inset panel height in millimetres.</summary>
    public double InsetHeightMillimetres { get; init; } = 110;

    /// <summary>Inset x position in millimetres.</summary>
    public double InsetXMillimetres { get; init; }

    /// <summary>Inset y position in millimetres.</summary>
    public double InsetYMillimetres { get; init; }

    /// <summary>Inset scale: Automatic, EqualSiblings, Matched or 1 : N.</summary>
    public string InsetScale { get; init; } = "Automatic";
    /// <summary>Named master font role.</summary>
    public string MasterFont { get; init; } = string.Empty;

    /// <summary>Explicit operator master-font mode; prevents implicit scale actions.</summary>
    public bool UseMasterFont { get; init; }

    /// <summary>Applies bold to all plan text when master font is active.</summary>
    public bool MasterBold { get; init; }

    /// <summary>Applies italic to all plan text when master font is active.</summary>
    public bool MasterItalic { get; init; }

    /// <summary>Title-block text case policy.</summary>
    public string TextCase { get; init; } = "Uppercase";
    /// <summary>Named appearance style for plan roles.</summary>
    public IReadOnlyDictionary<string, string> RoleStyles { get; init; } = new Dictionary<string, string>();

    /// <summary>Outer plan border offset in millimetres from the sheet edge.</summary>
    public double? OuterBorderMillimetres { get; init; }

    /// <summary>Inner plan border offset in millimetres from the sheet edge.</summary>
    public double? InnerBorderMillimetres { get; init; }
    /// <summary>Browser-local font assignments by named plan role.</summary>
    public IReadOnlyDictionary<string, string> Fonts { get; init; } = new Dictionary<string, string>();
    /// <summary>Saved plan point, line and polygon feature styles.</summary>
    public IReadOnlyList<PlanFeatureRecord> Features { get; init; } = [];
}
