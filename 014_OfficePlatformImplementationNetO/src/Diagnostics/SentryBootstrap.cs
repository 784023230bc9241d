using Sentry;
using Sentry.Extensibility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace OfficePlatform.Implementation.NetOffice.Diagnostics
{
    /// <summary>
    /// One-time Sentry SDK initializer for the PowerPoint add-in process.
    /// <para>
    /// Call <see cref="Init"/> once at add-in startup (OnConnection or Startup event)
    /// with the DSN injected by the deployment pipeline.
    /// The returned <see cref="IDisposable"/> flushes pending events on disposal —
    /// wire it to OnDisconnect or AppDomain.DomainUnload.
    /// </para>
    /// </summary>
    public static class SentryBootstrap
    {
        /// <summary>True after <see cref="Init"/> has been called and the SDK is live.</summary>
        public static bool Initialized { get; private set; }

        /// <summary>
        /// The session is non-null only between Init and disposal, and it is used as the guard
        /// against a second Init.
        /// </summary>
        private static IDisposable _session; // retained for the add-in's lifetime

        /// <summary>
        /// Initializes the Sentry SDK. Must be called exactly once per process.
        /// </summary>
        /// <param name="dsn">Sentry project DSN — injected by the deployment pipeline, never hard-coded.</param>
        /// <param name="powerpointVersion">E.g. "16.0". Tagged on every event for version-specific filtering.</param>
        /// <param name="addInVersion">Semantic version of the add-in DLL, used as the release field.</param>
        /// <returns>Disposable that flushes pending events and restores default state on <see cref="Dispose"/>.</returns>
        /// <exception cref="InvalidOperationException">Thrown if called a second time without disposing the previous session.</exception>
        public static IDisposable Init(string dsn, string powerpointVersion = null, string addInVersion = null)
        {
            return InitCore(dsn, powerpointVersion, addInVersion, configureOptions: null);
        }

        /// <summary>
        /// Associates subsequent events with a user identity. Call after the consent gate
        /// is explicitly positive — PII must be collected only after informed user consent.
        /// </summary>
        public static void IdentifyUser(string id, string email)
        {
            if (!Initialized) return;
            // Nothing is set when both values are blank, so an earlier identity stays on the
            // scope.
            if (string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(email)) return;

            SentrySdk.ConfigureScope(scope =>
            {
                // Setting this replaces the whole user object, so any field set by an earlier call
                // is dropped.
                scope.User = new SentryUser
                {
                    Id        = string.IsNullOrWhiteSpace(id)    ? null : id,
                    Email     = string.IsNullOrWhiteSpace(email) ? null : email,
                    // {{auto}} lets Sentry derive the client IP from the HTTP request;
                    // required for geo-grouping to be accurate.
                    IpAddress = "{{auto}}"
                };
            });
        }

        /// <summary>
        /// Captures an exception on Sentry. No-op if <see cref="Init"/> was not called.
        /// Pass relevant executive state as <paramref name="context"/> tags for searchability.
        /// </summary>
        public static void Report(Exception ex, IDictionary<string, string> context = null)
            => ErrorCapture.Report(ex, context);

        /// <summary>
        /// Adds a breadcrumb for diagnostics. No-op if <see cref="Init"/> was not called.
        /// </summary>
        public static void Breadcrumb(string message, string category,
            IDictionary<string, string> data = null)
            => ErrorCapture.Breadcrumb(message, category, data);

        /// <summary>
        /// Fires a synthetic <see cref="InvalidOperationException"/> event for dashboard testing.
        /// Accessible from the Developer Tools ribbon dropdown.
        /// </summary>
        public static void CaptureTestException(string label)
        {
            Breadcrumb("Test triggered: " + label, "devtools");
            Report(
                new InvalidOperationException("Sentry test — " + label),
                new Dictionary<string, string>
                {
                    { "test_label", label },
                    { "source",     "DeveloperTools" }
                });
        }

        // Internal overload used by tests to inject SDK options (e.g. a BeforeSend hook
        // that captures events for assertion without any network round-trip).
        internal static IDisposable Init(string dsn, string powerpointVersion, string addInVersion,
            Action<SentryOptions> configureOptions)
        {
            return InitCore(dsn, powerpointVersion, addInVersion, configureOptions);
        }

        // Shared init core for both Init overloads.
        // See Init(string, string, string, Action<SentryOptions>) for the injectable variant.
        private static IDisposable InitCore(string dsn, string powerpointVersion,
            string addInVersion, Action<SentryOptions> configureOptions)
        {
            // Only a disposed SentrySession clears _session, because FlushOnExit leaves it set, so
            // Init cannot run again after that path.
            if (_session != null)
                throw new InvalidOperationException(
                    "SentryBootstrap.Init() was already called. Dispose the previous session before reinitializing.");

            // Static call: Sentry.SentrySdk.Init(...)
            _session = SentrySdk.Init(o =>
            {
                o.Dsn                = dsn;
                o.Release            = addInVersion;
                o.Environment        = "production";
                // Global mode keeps a single scope for the whole process rather than one per
                // thread, as suits a desktop add-in.
                o.IsGlobalModeEnabled = true;
                o.CacheDirectoryPath  = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(), "OfficePlatform", "SentryCache");
                o.UseStackTraceFactory(new SafeStackTraceFactory());
                // Test options are applied last, so they override any setting above, including the
                // DSN and the stack trace factory.
                configureOptions?.Invoke(o);
            });

            // Initialized is set before StartSession and the scope tags, so ErrorCapture calls
            // made from here on are not skipped.
            Initialized = true;
            SentrySdk.StartSession(); // session tracking — tracks crash-free rate

            SentrySdk.ConfigureScope(scope =>
            {
                if (powerpointVersion != null)
                    scope.SetTag("powerpoint.version", powerpointVersion);
                // The OS version is always tagged, while the two version tags are skipped when
                // their argument is null.
                scope.SetTag("os.version", System.Environment.OSVersion.ToString());
                if (addInVersion != null)
                    scope.SetTag("addin.version", addInVersion);
            });

            return new SentrySession();
        }

        /// <summary>
        /// Explicit flush for contexts where the session's Dispose() cannot be called —
        /// e.g. sudden COM process kill via IDTExtensibility2.OnDisconnection.
        /// <para>
        /// Call this from <c>IDTExtensibility2.OnDisconnection</c> as a best-effort drain
        /// before the process exits. It is a no-op if <see cref="Init"/> was never called.
        /// </para>
        /// </summary>
        public static void FlushOnExit()
        {
            if (!Initialized) return;
            // The flag is cleared before flushing, so reports issued during the flush are dropped
            // and a later Dispose does nothing.
            Initialized = false;
            // EndSession is optional on forced exit (Environment.Exit from a COM surrogate),
            // but cheap to call and gives correct session-state hygiene when it does run.
            SentrySdk.EndSession();
            // This drain is given 2 seconds, shorter than the 5 seconds in Dispose, as a best
            // effort before process exit.
            SentrySdk.Flush(System.TimeSpan.FromSeconds(2));
        }

        // ── private helpers ───────────────────────────────────────

        // SentrySession wraps the Sentry flush + session-end logic in an IDisposable
        // so callers can scope it with using or dispose it explicitly at process exit.
        private sealed class SentrySession : IDisposable
        {
            public void Dispose()
            {
                if (!Initialized) return;
                // Clearing the flag first makes Dispose idempotent: a second call returns at once.
                Initialized = false;
                // End the session first so Sentry registers it before the flush.
                SentrySdk.EndSession();
                SentrySdk.Flush(TimeSpan.FromSeconds(5));
                // Disposing the SDK handle and nulling it after the flush is what allows Init to
                // be called again.
                _session?.Dispose();
                _session = null;
            }
        }

        /// <summary>
        /// Drop-in replacement for Sentry's <c>DefaultSentryStackTraceFactory</c>.
        /// Identical output except that <see cref="MethodBase.DeclaringType"/> is accessed
        /// via null-conditional, preventing the crash when Sentry rehydrates frames from
        /// cached offline events whose metadata tokens have become stale across assembly
        /// reloads. Uses <c>?.</c> (not <c>!.</c>) so a null type produces <c>Module=null</c>
        /// rather than an exception.
        /// </summary>
        private sealed class SafeStackTraceFactory : ISentryStackTraceFactory
        {
            public SentryStackTrace Create(Exception exception = null)
            {
                var st = exception != null
                    ? new StackTrace(exception, fNeedFileInfo: true)
                    : new StackTrace(fNeedFileInfo: true);

                var frames = new List<SentryStackFrame>();
                // Frames are walked from the last index down, so the outermost caller comes first
                // and the throwing frame last.
                for (int i = st.FrameCount - 1; i >= 0; i--)
                {
                    var frame  = st.GetFrame(i);
                    // Null frames and frames without a method are skipped rather than sent as
                    // empty entries.
                    if (frame == null) continue;
                    var method = frame.GetMethod();
                    if (method == null) continue;
                    frames.Add(new SentryStackFrame
                    {
                        Function     = method.Name,
                        Module       = method.DeclaringType?.FullName,
                        FileName     = frame.GetFileName(),
                        LineNumber   = frame.GetFileLineNumber()   > 0 ? frame.GetFileLineNumber()   : (int?)null,
                        ColumnNumber = frame.GetFileColumnNumber() > 0 ? frame.GetFileColumnNumber() : (int?)null
                    });
                }

                return new SentryStackTrace { Frames = frames };
            }
        }

    }
}
