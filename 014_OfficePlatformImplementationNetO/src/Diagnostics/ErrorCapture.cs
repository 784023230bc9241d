using Sentry;
using System;
using System.Collections.Generic;

namespace OfficePlatform.Implementation.NetOffice.Diagnostics
{
    /// <summary>
    /// Internal error capture utility.
    /// <para>
    /// Every public entry point in this class silently no-ops when
    /// <see cref="SentryBootstrap.Initialized"/> is false — Sentry is never initialized
    /// in tests, so this contract ensures no network calls occur during test execution.
    /// </para>
    /// </summary>
    internal static class ErrorCapture
    {
        /// <summary>
        /// Captures an exception and sends it to Sentry. No-op when Sentry is not initialized.
        /// </summary>
        /// <param name="ex">Exception to report.</param>
        /// <param name="context">Optional key-value pairs attached as searchable tags on the event.</param>
        internal static void Report(Exception ex, IDictionary<string, string> context = null)
        {
            // Sentry is checked first so that tests and uninitialised runs never touch SentrySdk
            // at all.
            if (!SentryBootstrap.Initialized) return;

            try
            {
                // Context entries become tags only on this event's scope, so they do not leak into
                // later events.
                SentrySdk.CaptureException(ex, scope =>
                {
                    if (context != null)
                    {
                        // Duplicate keys cannot occur in a dictionary. A null value is passed to
                        // SetTag unchanged.
                        foreach (var kvp in context)
                            scope.SetTag(kvp.Key, kvp.Value);
                    }
                });
            }
            catch { /* Error reporting must never crash the host process */ }
        }

        /// <summary>
        /// Adds a breadcrumb for diagnostics. No-op when Sentry is not initialized.
        /// Call this at COM-call and trace-step boundaries so crash events carry
        /// the last N actions taken before the failure.
        /// </summary>
        internal static void Breadcrumb(string message, string category,
            IDictionary<string, string> data = null)
        {
            // The breadcrumb is only attached to events captured later. Nothing is sent by itself.
            if (!SentryBootstrap.Initialized) return;

            try
            {
                SentrySdk.AddBreadcrumb(
                    message:  message,
                    category: category,
                    type:     null,
                    data:     data,
                    level:    BreadcrumbLevel.Info);
            }
            catch { /* Breadcrumb recording must never crash the host process */ }
        }
    }
}
