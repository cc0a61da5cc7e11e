using System.Globalization;
using System.Runtime.CompilerServices;

namespace DalveDex.Core.Diagnostics;

/// <summary>
/// Breadcrumb + error sink used by every entry point and the reentry guards.
/// <para>Breadcrumbs are recorded BEFORE risky work so a hard crash (a stack overflow skips every catch) still leaves the
/// trail of what just ran. Errors carry the recent-step trail, because a bare exception rarely names the now.</para>
/// </summary>
public static class AppDiagnostics
{
    private static readonly object Gate = new();
    /// <summary>
    /// Holds at most 40 entries; the oldest is dropped first.
    /// </summary>
    private static readonly Queue<string> Recent = new();

    public static Action<string>? BreadcrumbSink { get; set; }
    public static Action<string, System.Exception?>? ErrorSink { get; set; }

    /// <summary>The recent steps, oldest first, so an error report shows WHERE, not just WHY.</summary>
    public static IReadOnlyList<string> RecentBreadcrumbs
    {
        get
        {
            // Copied under the lock so a report is consistent while other threads keep adding
            // breadcrumbs.
            lock (Gate)
            {
                return Recent.ToArray();
            }
        }
    }

    /// <summary>Records user-visible progress even when no trace sink is attached, so a later error can say what we just did.</summary>
    public static void Breadcrumb(string what)
    {
        if (string.IsNullOrWhiteSpace(what)) return;
        lock (Gate)
        {
            // Stored with a millisecond local timestamp; the sink receives the bare text without
            // it.
            Recent.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + what);
            while (Recent.Count > 40) Recent.Dequeue();
        }

        // Invoked outside the lock so a slow or re-entrant sink cannot block or deadlock other
        // writers.
        try { BreadcrumbSink?.Invoke(what); } catch (System.Exception) { /* a broken sink must never break the caller */ }
    }

    public static void Error(string what, System.Exception? exception = null)
    {
        // Breadcrumbs are joined one per indented line below the message; an empty trail leaves
        // just the heading.
        try { ErrorSink?.Invoke(what + Environment.NewLine + "Recent steps:" + Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", RecentBreadcrumbs), exception); }
        catch (System.Exception) { /* same: a broken sink must never break the caller */ }
    }

    /// <summary>
    /// Confirms real stack remains before a re-entrant frame. Below the margin this THROWS a catchable
    /// <see cref="InsufficientExecutionStackException"/> instead of letting a stack overflow kill the process:
    /// one unbounded recursion then becomes one logged operation failure, not a crash.
    /// </summary>
    public static void EnsureStack() => RuntimeHelpers.EnsureSufficientExecutionStack();
}

/// <summary>
/// A booby trap for the project's recurring failure mode: a method calling itself (or a feature-editing chain feeding
/// back into the recorder) until the stack dies, which reads as "it just closes" with no error.
/// <para>Below the limit it is two integers; at the limit the nested call is refused (<see cref="Enter"/> returns
/// null) and the failure is reported once, with the breadcrumbs that led there.</para>
/// </summary>
public sealed class ReentryGuard(string name, int limit = 8)
{
    private int depth;
    private bool reported;

    public int Limit { get; } = limit;
    public int Depth => depth;

    /// <summary>A scope that is also bounded by real remaining stack, not just a nesting counter. The limit trips on a
    /// structural loop; <see cref="AppDiagnostics.EnsureStack"/> trips before a wide legitimate frame reaches the
    /// process guard page.</summary>
    public Scope? Enter()
    {
        // Runs before the depth test, so a near-exhausted stack throws here even when the counter
        // is well below the limit.
        AppDiagnostics.EnsureStack();
        if (depth >= Limit)
        {
            // Reported only once per guard, so a loop refused thousands of times produces one
            // error, not a flood.
            if (!reported)
            {
                reported = true;
                // The stack trace is captured as text in a new exception, which is never thrown,
                // so the report shows the recursive path.
                AppDiagnostics.Error($"{name} re-entered itself {depth} times; the nested call was refused to protect the application.",
                    new InvalidOperationException(Environment.StackTrace));
            }
            return null;
        }

        depth++;
        return new Scope(this);
    }

    public sealed class Scope : IDisposable
    {
        /// <summary>
        /// Nulled on first dispose, so disposing a scope twice decrements the depth only once.
        /// </summary>
        private ReentryGuard? owner;

        internal Scope(ReentryGuard owner)
        {
            this.owner = owner;
        }

        public void Dispose()
        {
            if (owner is not null)
            {
                owner.depth--;
                owner = null;
            }
        }
    }
}
