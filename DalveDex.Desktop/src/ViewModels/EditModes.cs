/*
 * Declares two choice sets: TemplateTool, the element a template editor selects or places, and
 * PlanEditMode, which plan item a drag moves. Each starts with None, so a default value means no
 * tool or move.
 */
using System.Runtime.CompilerServices;
using DalveDex.Core.Styling;
using DalveDex.CRS;
using DalveDex.Desktop.Canvas;
using DalveDex.Desktop.Canvas.Basemap;
using DalveDex.Desktop.Cloud;
using DalveDex.Desktop.Themes;
using DalveDex.Export;
using DalveDex.Geometry;
using DalveDex.Licensing;
using DalveDex.Recognition;
using DalveDex.Survey;
using DalveDex.Data;

namespace DalveDex.Desktop.ViewModels;

public enum TemplateTool
{
    None, Select, Region, Line, Rectangle, Table, Text, Logo,
    NorthArrow, ScaleBar, CoordinateTable, BearingDistanceTable
}

public enum PlanEditMode { None, MoveParcel, MoveTitleBlock, MoveScaleBar, MoveLegTable, MoveReference }
