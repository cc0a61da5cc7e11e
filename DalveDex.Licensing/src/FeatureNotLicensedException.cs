using System;
namespace DalveDex.Licensing;

/// <summary>
/// Thrown when an operation requires a licensed feature the current licence does not allow.
/// </summary>
public sealed class FeatureNotLicensedException : InvalidOperationException
{
    public FeatureNotLicensedException() : base("This feature is not included in your licence.")
    {
    }

    public FeatureNotLicensedException(string message) : base(message)
    {
    }

    public FeatureNotLicensedException(string message, Exception inner) : base(message, inner)
    {
    }

    /// <summary>
    /// Used by LicenseGate.Demand with the text from Denial, so the message matches what the
    /// interface shows.
    /// </summary>
    public FeatureNotLicensedException(LicensedFeature feature, string message) : base(message)
    {
        Feature = feature;
    }

    /// <summary>
    /// Null when thrown through a constructor that takes no feature.
    /// </summary>
    public LicensedFeature? Feature { get; }
}
