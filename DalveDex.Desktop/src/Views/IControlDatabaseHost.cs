using DalveDex.Data.ControlDatabase;

namespace DalveDex.Desktop.Views;

/// <summary>Host methods used by a child window to select or preview controls
/// without direct references to the child-window type.</summary>
public interface IControlDatabaseHost
{
    /// <summary>
    /// The survey flag is passed through unchanged to the host, which decides what it means.
    /// </summary>
    void UseControls(IReadOnlyList<ControlRecord> controls, bool survey);
    void UseNearest(IReadOnlyList<ControlRecord> controls);
    /// <summary>
    /// The child window passes records only; the host does the map display.
    /// </summary>
    void ShowOnMap(IReadOnlyList<ControlRecord> controls);
}
