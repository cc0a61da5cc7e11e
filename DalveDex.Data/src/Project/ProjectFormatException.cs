namespace DalveDex.Data.Project;

/// <summary>A file that is not a project this version can read, or a project whose content is damaged.</summary>
public sealed class ProjectFormatException : FormatException
{
    public ProjectFormatException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
