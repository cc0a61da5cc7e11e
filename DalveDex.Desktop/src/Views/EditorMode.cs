/*
 * Declares editor view choices; each enum's first member (Select, Cancel, Later) is its default.
 */
using System.Windows;

namespace DalveDex.Desktop.Views;

public enum EditorMode { Select, Pan, Zoom, AddNl, SplitLeg, Delete, Rename }
public enum ControlCrsDecision { Cancel, KeepAsWritten, Transform }
public enum ConflictChoice { Later, KeepLocal, UseCloud, CreateCopy }
