/*
 * Names the three phases of a design pointer gesture: down, move and up.
 */
using System.Windows;
using System.Windows.Controls;
using DalveDex.Desktop.ViewModels;

namespace DalveDex.Desktop.Controls;

public enum DesignPointerKind { Down, Move, Up }
