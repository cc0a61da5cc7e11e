using DalveDex.Rendering;

namespace DalveDex.Desktop.Canvas;

/// <summary>An interaction operation selected by the survey-drawing workspace.</summary>
public enum SurveyTool
{
    /// <summary>
    /// Tools the workspace can set as current; each fixes how pointer input on the canvas is read.
    /// </summary>
    Select, Pan, MeasureDistance, MeasureArea, CreatePoint,
    CreateControl,
    CreateLine, CreateBoundary, Identify
}

/// <summary>Mouse buttons consumed by the drawing canvas.</summary>
public enum CanvasButton { Left, Middle, Right }

/// <summary>Keyboard modifiers accompanying a pointer interaction.</summary>
[Flags] public enum CanvasModifiers { None = 0, Shift = 1, Control = 2, Alt = 4 }

/// <summary>The type of object hit by a screen-space overlay query.</summary>
public enum OverlayHitKind { Peg, Leg, EntryPoint, ExitPoint, Annotation, ControlStation }
