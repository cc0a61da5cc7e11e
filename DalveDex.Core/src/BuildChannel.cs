namespace DalveDex.Core;

/// <summary>The release channel compiled into this build.</summary>
/// <remarks>
/// Distribution branding is a release option, not a source fork: the same source produces one more generic
/// product and one branded product selected by this constant. Centralising it here keeps the choice off any
/// single screen.
/// </remarks>
public static class BuildChannel
{
    /// <summary>True for the private release compiled with the <c>PRIVATE_BRANDING</c> symbol; false generic.</summary>
    public static bool IsPrivate
    {
#if PRIVATE_BRANDING
        get => true;
#else
        get => false;
#endif
    }
}
