namespace DalveDex.Data.Project;

/// <summary>Detached copies of a project, so a background save never reads what the user is editing.</summary>
public static class ProjectSnapshot
{
    /// <summary>A deep copy: the same content as it would be saved, sharing nothing with the original.</summary>
    public static SurveyProject Capture(SurveyProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        return ProjectStore.FromDocument(ProjectStore.ToDocument(project));
    }
}
