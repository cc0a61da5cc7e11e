namespace DalveDex.Export.Reports;

/// <summary>Who composed the report and for which project.</summary>
public sealed record CompositeReportDetails
{
    /// <summary>The project.</summary>
    public string Project { get; init; } = string.Empty;

    /// <summary>The client.</summary>
    public string Client { get; init; } = string.Empty;

    /// <summary>The surveyor (Vermessungsbüro).</summary>
    public string Surveyor { get; init; } = string.Empty;

    /// <summary>Version of the composed plan (e.g. "v1.2").</summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>Date of composition.</summary>
    public DateTimeOffset When { get; init; } = DateTimeOffset.Now;
}
