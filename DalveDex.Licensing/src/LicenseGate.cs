using System;
namespace DalveDex.Licensing;

/// <summary>
/// Named areas the licence may gate. Every gated feature names its identifier when it calls
/// <see cref="LicenseGate.Demand"/>, so the decision is explicit wherever it happens.
/// </summary>
public enum LicensedFeature
{
    NewProject,
    SurveyPlan,
    Export,

    // Control mapping, the control database and the control tools.
    ControlSurvey,
    ControlDatabase,
    ControlTools,

    // GEO3NEX Cloud.
    Cloud,

    // Importing a survey plan by OCR, and importing CAD drawings.
    OcrImport,
    CadImport,

    // Parcel report generation.
    ParcelReport,

    // The Composite Plan Plotter.
    CompositePlotter,

    // The Estate Layout Generator.
    EstateLayout,
}

/// <summary>
/// Decides whether a named <see cref="LicensedFeature"/> may run, given the environment's
/// <see cref="LicenseState"/>.
/// </summary>
/// <remarks>
/// A holder rather than an activation, so the decision needs no filesystem and no service: the
/// shell supplies the current state through <see cref="Use"/>, and a test can substitute one
/// through <see cref="ScopedState"/>. A licence whose state is not usable is denied the same way.
/// </remarks>
public static class LicenseGate
{
    private static Func<LicenseState>? provider;

    /// <summary>Supplies the current state — the activation pushes its own state here.</summary>
    public static void Use(Func<LicenseState> stateProvider) =>
        provider = stateProvider ?? throw new ArgumentNullException(nameof(stateProvider));

    /// <summary>The state the gate currently consults (the scoped override, else the supplied one).</summary>
    public static LicenseState State => ScopedLicense.Value ?? provider?.Invoke() ?? LicenseState.None;

    // AsyncLocal, not a shared static: an override in one flow must not answer on behalf of an
    // unrelated one. Only ever set by the test hooks.
    private static readonly System.Threading.AsyncLocal<Func<LicensedFeature, bool>?> ScopedDecision = new();
    /// <summary>
    /// Overrides State so Denial and NotIncludedMessage see the same test state that decides.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<LicenseState?> ScopedLicense = new();

    /// <summary>
    /// True when the named feature is allowed under the current licence state. The decision is the
    /// ONE <see cref="LicenseEntitlements"/> makes — the same one that produces the customer's
    /// refusals — so the interface and the enforcement cannot drift apart.
    /// </summary>
    public static bool Allows(LicensedFeature feature)
    {
        // A scoped override wins over the default test decision, which wins over the real licence
        // check.
        var scoped = ScopedDecision.Value;
        if (scoped is not null)
        {
            return scoped(feature);
        }

        if (DefaultTestDecision is { } givenDefault)
        {
            return givenDefault(feature);
        }

        // State is read on every call, so a change pushed through the provider takes effect
        // without re-registering.
        return LicenseEntitlements.IsAllowed(feature, State);
    }

    /// <summary>Throws <see cref="FeatureNotLicensedException"/> when the feature is not allowed.</summary>
    /// <remarks>
    /// The refusal names the licence that WOULD grant the capability, taken from the tier matrix
    /// itself.
    /// </remarks>
    public static void Demand(LicensedFeature feature)
    {
        if (!Allows(feature))
        {
            // Allows and Denial read State separately; under a scoped decision alone the message
            // still describes the real state.
            throw new FeatureNotLicensedException(feature, Denial(feature));
        }
    }

    /// <summary>
    /// The text a refusal carries, so the interface that declines to offer a feature and the
    /// <see cref="FeatureNotLicensedException"/> that an exporter throws can never disagree.
    /// </summary>
    public static string Denial(LicensedFeature feature) => LicenseEntitlements.NotIncludedMessage(feature, State);

    // Lets tests set a decision without a licence on disk.
    internal static Func<LicensedFeature, bool>? DefaultTestDecision { get; set; }

    /// <summary>
    /// Test hook: overrides <see cref="Allows"/> for the current flow until disposed.
    /// </summary>
    internal static IDisposable Scoped(Func<LicensedFeature, bool> decision)
    {
        // The previous value is kept so nested scopes unwind to the outer override rather than to
        // none.
        var before = ScopedDecision.Value;
        ScopedDecision.Value = decision;
        return new Restore(() => ScopedDecision.Value = before);
    }

    /// <summary>
    /// Test hook paired with <see cref="Scoped"/>: installs BOTH the given state and a decision
    /// taken from it, until disposed.
    /// </summary>
    internal static IDisposable ScopedState(LicenseState state)
    {
        var before = ScopedLicense.Value;
        ScopedLicense.Value = state;

        // Installing the decision as well keeps Allows consistent with State even when a
        // DefaultTestDecision is set.
        var decision = Scoped(f => LicenseEntitlements.IsAllowed(f, state));

        return new Restore(() =>
        {
            // Undone in reverse order of setup; disposing scopes out of order can restore a stale
            // value.
            decision.Dispose();
            ScopedLicense.Value = before;
        });
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
