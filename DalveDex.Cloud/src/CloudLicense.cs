namespace DalveDex.Cloud;

/// <summary>How the installed licence travels to BRIDADEX Cloud.</summary>
public static class CloudLicense
{
    /// <summary>The request header that carries the installed licence token on each request.</summary>
    public const string HeaderName = "X-License";
}
