using DalveDex.Cloud;

namespace DalveDex.Desktop.Printing;

/// <summary>How a printout relates to the parcel survey scale.</summary>
public enum PrintScaling
{
    /// <summary>Page fidelity: the page drawing window is reproduced at an
    /// exact survey scale, deliberately disregarding printer margins.</summary>
    PreserveSurveyScale,

    /// <summary>Fit the complete project area proportionately to the
    /// printable page area.</summary>
    FitToPage
}
