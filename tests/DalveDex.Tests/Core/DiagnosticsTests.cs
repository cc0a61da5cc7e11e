/*
 * Checks the static AppDiagnostics sinks. Breadcrumbs are forwarded to BreadcrumbSink, and blank
 * ones are dropped. Error hands ErrorSink a report made of the message, a "Recent steps:" list of
 * breadcrumbs, and the exception. A sink that throws does not reach the caller. ReentryGuard
 * returns null once its limit is reached and reports that only once. Every test resets both sinks
 * to null in finally, because they are shared static state.
 */
using DalveDex.Core.Diagnostics;

namespace DalveDex.Tests.Core;

/// <summary>The sinks are static, so every test that sets them runs in this one collection.</summary>
[Collection("AppDiagnostics")]
public class DiagnosticsTests
{
    [Fact]
    public void Errors_reach_the_sink_with_the_recent_breadcrumbs()
    {
        var crumbs = new List<string>();
        string? report = null;
        Exception? error = null;
        AppDiagnostics.BreadcrumbSink = crumbs.Add;
        // Only reports starting with "Save failed" are captured, so other errors passing through
        // the shared sink do not overwrite this test's values.
        AppDiagnostics.ErrorSink = (text, exception) => { if (text.StartsWith("Save failed", StringComparison.Ordinal)) (report, error) = (text, exception); };
        try
        {
            AppDiagnostics.Breadcrumb("Open plan 7");
            AppDiagnostics.Breadcrumb("  ");
            var failure = new IOException("disk");
            AppDiagnostics.Error("Save failed", failure);

            Assert.Contains("Open plan 7", crumbs);
            Assert.DoesNotContain("  ", crumbs);
            Assert.StartsWith("Save failed" + Environment.NewLine + "Recent steps:", report);
            // Each breadcrumb appears in the report after a leading space.
            Assert.Contains(" Open plan 7", report);
            Assert.Same(failure, error);
            // The breadcrumb buffer is bounded; the test only requires that it holds at most 40
            // entries.
            Assert.True(AppDiagnostics.RecentBreadcrumbs.Count <= 40);
        }
        finally
        {
            AppDiagnostics.BreadcrumbSink = null;
            AppDiagnostics.ErrorSink = null;
        }
    }

    [Fact]
    public void A_broken_sink_never_breaks_the_caller()
    {
        // Both sinks throw. The test passes simply by reaching finally without an exception
        // escaping Breadcrumb or Error.
        AppDiagnostics.BreadcrumbSink = _ => throw new InvalidOperationException();
        AppDiagnostics.ErrorSink = (_, _) => throw new InvalidOperationException();
        try
        {
            AppDiagnostics.Breadcrumb("step");
            AppDiagnostics.Error("failed");
        }
        finally
        {
            AppDiagnostics.BreadcrumbSink = null;
            AppDiagnostics.ErrorSink = null;
        }
    }

    [Fact]
    public void The_guard_refuses_past_its_limit_and_reports_once()
    {
        var reports = new List<string>();
        AppDiagnostics.ErrorSink = (text, _) => { if (text.StartsWith("Redraw", StringComparison.Ordinal)) reports.Add(text); };
        try
        {
            // A limit of 2 lets two nested Enter calls succeed. The third and fourth return null,
            // and only the first refusal is reported.
            var guard = new ReentryGuard("Redraw", limit: 2);
            var outer = guard.Enter();
            var inner = guard.Enter();

            Assert.Null(guard.Enter());
            Assert.Null(guard.Enter());
            Assert.Single(reports);
            Assert.StartsWith("Redraw re-entered itself 2 times", reports[0]);

            inner!.Dispose();
            // Disposing the same handle twice lowers Depth only once, so Depth stays at 1 until
            // the outer handle is disposed and Enter works again.
            inner.Dispose();
            Assert.Equal(1, guard.Depth);
            outer!.Dispose();
            Assert.NotNull(guard.Enter());
        }
        finally
        {
            AppDiagnostics.ErrorSink = null;
        }
    }
}
