/*
 * Implements the product's observability interface on the Sentry SDK. Init runs once: it builds
 * the SentryOptions through ConfigureOptions, starts the client through an injectable init
 * delegate, and registers this assembly's load context in a CrashReporters set. Shutdown
 * unregisters the context and disposes the client. Every unhandled event passes first through
 * SentryCrashOwnership and then through SentryEventScrubber in the BeforeSend callback. The
 * capture, tag, user and trace methods do nothing, or just run the caller's delegate, until Init
 * has been called. The auth-flow id lives in an AsyncLocal that a shared processor reads when each
 * event or transaction is captured.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using Sentry;

namespace Torsavan.Product.Core.Observability;

/// <summary>
/// Observability implementation backed by the Sentry SDK.
///
/// <para>The Sentry client is configured directly. The user is set explicitly as an id hash via
/// <see cref="SetUser"/>.</para>
/// </summary>
public sealed class SentryObservabilityService : IObservabilityService
{
    /// <summary>
    /// Set by the first Init call whether or not a DSN is present, and cleared by Shutdown; every
    /// public capture and scope method checks it first.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Holds the disposable returned by the init delegate. It is non-null only after Init reached
    /// the SDK, and Shutdown uses that to decide whether it has anything to unregister and dispose.
    /// </summary>
    private IDisposable? _sentryHandle;

    /// <summary>
    /// The load context this service's assembly lives in.
    /// </summary>
    private static AssemblyLoadContext OwnContext =>
        AssemblyLoadContext.GetLoadContext(typeof(SentryObservabilityService).Assembly)!;

    /// <summary>
    /// Production path: the real SentrySdk.Init and the process-wide registry, so services in
    /// different load contexts see each other's registrations.
    /// </summary>
    public SentryObservabilityService()
        : this(SentrySdk.Init, reporters: null)
    {
    }

    /// <summary>
    /// Test seam: <paramref name="sdkInit"/> stands in for <see cref="SentrySdk.Init(Action{SentryOptions})"/>
    /// so unit tests can drive <see cref="Init"/> (including the no-DSN skip path) without starting a Sentry client.
    /// </summary>
    /// <param name="reporters">
    /// The crash-owner set this service publishes into — the process registry by default.
    /// Injectable so tests can use an isolated set.
    /// </param>
    internal SentryObservabilityService(Func<Action<SentryOptions>, IDisposable> sdkInit, CrashReporters? reporters = null)
    {
        _sdkInit = sdkInit;
        // A null set falls back to the shared AppContext-backed registry.
        _reporters = reporters ?? CrashReporters.Process;
    }

    private readonly Func<Action<SentryOptions>, IDisposable> _sdkInit;
    private readonly CrashReporters _reporters;

    public bool IsInitialized => _initialized;

    public void Init(ObservabilityOptions options)
    {
        // Repeated Init calls are ignored, including a later call that supplies a DSN after an
        // earlier call had none.
        if (_initialized)
        {
            return;
        }

        // Set before the DSN check, so a blank DSN still marks the service initialized. Capture
        // calls then reach SentrySdk even though this instance started no client.
        _initialized = true;

        if (string.IsNullOrWhiteSpace(options.Dsn))
        {
            return;
        }

        // The options lambda passes _reporters, so the BeforeSend filter consults the same set
        // this instance registers into.
        _sentryHandle = _sdkInit(o => ConfigureOptions(o, options, _reporters));
        // Registers only after the client exists. Until then, other hosts' FindOwner treats frames
        // from this context as having no owner.
        _reporters.Start(OwnContext, options.KeepsUnattributedCrashes);
    }

    /// <summary>
    /// Ends the SDK session as exited and disposes the Sentry client. A second call is a no-op
    /// once the handle is cleared.
    /// </summary>
    public void Shutdown()
    {
        // Cleared first so capture methods stop at once, even when no client was ever started.
        _initialized = false;
        var handle = _sentryHandle;
        if (handle is null)
        {
            return;
        }

        // The handle is cleared before the stop steps, so a second Shutdown returns at the null
        // check.
        _sentryHandle = null;
        // Unregisters before ending the session. From now on, crashes in this context's frames
        // count as unattributed for the remaining hosts.
        _reporters.Stop(OwnContext);
        SentrySdk.EndSession(SessionEndStatus.Exited);
        handle.Dispose();
    }

    /// <summary>
    /// Applies the behaviour, filtering and tagging to the options without performing any
    /// process-global SDK mutation. Extracted from <see cref="Init"/> so tests can assert on
    /// the captured options.
    /// </summary>
    internal static void ConfigureOptions(SentryOptions o, ObservabilityOptions options)
        => ConfigureOptions(o, options, CrashReporters.Process);

    /// <summary>
    /// Does not touch the SDK itself; it only fills the options. The public overload above routes
    /// here with the process registry.
    /// </summary>
    private static void ConfigureOptions(SentryOptions o, ObservabilityOptions options, CrashReporters reporters)
    {
        o.Dsn = options.Dsn;
        // Global mode keeps one scope for all threads. The auth-flow id is therefore read from an
        // AsyncLocal at capture time instead of being set on that scope.
        o.IsGlobalModeEnabled = true;
        o.Environment = options.Environment;
        o.Release = options.Release;

        // Distribution is assigned only for a non-blank value, so a blank Dist leaves the SDK's
        // default in place.
        if (!string.IsNullOrWhiteSpace(options.Dist))
        {
            o.Distribution = options.Dist;
        }

        o.Debug = options.Debug;
        o.TracesSampleRate = options.TracesSampleRate;
        // Per-transaction rates are resolved by ObservabilitySampling, falling back to the static rate.
        o.TracesSampler = ctx =>
            ObservabilitySampling.ResolveTransactionSampleRate(ctx.TransactionContext.Name, options.TracesSampleRate);

        // Automatic AppDomain unhandled-exception capture stays on unless the option turns it off.
        if (!options.AutoCaptureUnhandledExceptions)
        {
            o.DisableAppDomainUnhandledExceptionCapture();
        }

        if (!options.AutoCaptureUnobservedTaskExceptions)
        {
            o.DisableUnobservedTaskExceptionCapture();
        }

        // Sessions feed Sentry's release-health UI.
        o.AutoSessionTracking = true;

        // A cache directory is set only for a non-blank path. A zero flush timeout keeps Init from
        // waiting on cached envelopes.
        if (!string.IsNullOrWhiteSpace(options.CacheDirectoryPath))
        {
            o.CacheDirectoryPath = options.CacheDirectoryPath;
            o.InitCacheFlushTimeout = TimeSpan.Zero;
        }

        // Layer is always added as a default tag; product is added only when non-empty.
        o.DefaultTags["layer"] = options.Layer;
        if (!string.IsNullOrEmpty(options.Product))
        {
            o.DefaultTags["product"] = options.Product;
        }

        // The load context and keeper flag are resolved once here and captured by the callback,
        // not re-read for each event.
        var ownContext = OwnContext;
        var keepsUnattributedCrashes = options.KeepsUnattributedCrashes;
        o.SetBeforeSend((sentryEvent, hint) =>
        {
            // The same unhandled exception is captured once per loaded host; deliver it only
            // on the context that owns it.
            var owned = SentryCrashOwnership.Apply(sentryEvent, ownContext, keepsUnattributedCrashes, reporters);
            // Scrubbing runs only on events the ownership filter kept; a null from Apply drops the
            // event before any redaction.
            return owned is { } ? SentryEventScrubber.BeforeSend(owned, hint) : null;
        });

        o.SetBeforeBreadcrumb(SentryEventScrubber.BeforeBreadcrumb);
        o.SetBeforeSendTransaction(SentryEventScrubber.BeforeSendTransaction);

        // The same processor instance serves both events and transactions.
        o.AddEventProcessor(AuthFlowIdProcessor.Instance);
        o.AddTransactionProcessor(AuthFlowIdProcessor.Instance);
    }

    public void CaptureException(Exception exception, IReadOnlyDictionary<string, object>? context = null)
    {
        if (!_initialized)
        {
            return;
        }

        // Null or empty context uses the plain overload, with no scope callback.
        if (context is null || context.Count == 0)
        {
            SentrySdk.CaptureException(exception);
            return;
        }

        SentrySdk.CaptureException(exception, scope => ApplyContext(scope, context));
    }

    public void CaptureMessage(
        string message,
        ObservabilitySeverity level = ObservabilitySeverity.Information,
        IReadOnlyDictionary<string, object>? context = null,
        IReadOnlyDictionary<string, string>? tags = null)
    {
        // Forwards to the full overload with no attachments.
        CaptureMessage(message, level, context, tags, Array.Empty<ObservabilityAttachment>());
    }

    public void CaptureMessage(
        string message,
        ObservabilitySeverity level,
        IReadOnlyDictionary<string, object>? context,
        IReadOnlyDictionary<string, string>? tags,
        IReadOnlyList<ObservabilityAttachment> attachments)
    {
        if (!_initialized)
        {
            return;
        }

        SentrySdk.CaptureMessage(
            message,
            scope =>
            {
                // The fingerprint is the fixed prefix plus the redacted message, so the raw
                // address text never enters the grouping key.
                scope.SetFingerprint(new[] { MessageFingerprintPrefix, ObservabilityScrubber.RedactEmails(message) });

                if (context is { Count: > 0 })
                {
                    ApplyContext(scope, context);
                }

                if (tags is { Count: > 0 })
                {
                    ApplyTags(scope, tags);
                }

                // Attachments are added even when context and tags are empty.
                foreach (var attachment in attachments)
                {
                    scope.AddAttachment(attachment.Content, attachment.FileName, AttachmentType.Default, attachment.ContentType);
                }
            },
            MapLevel(level));
    }

    public void AddBreadcrumb(ObservabilityBreadcrumb breadcrumb)
    {
        if (!_initialized)
        {
            return;
        }

        // Values are stringified here, with null becoming an empty string: {"count": 3, "x": null}
        // becomes {"count": "3", "x": ""}. Email redaction of these strings happens later in
        // BeforeBreadcrumb.
        Dictionary<string, string>? data = null;
        if (breadcrumb.Data is { Count: > 0 })
        {
            data = new Dictionary<string, string>(breadcrumb.Data.Count);
            foreach (var (key, value) in breadcrumb.Data)
            {
                data[key] = value?.ToString() ?? string.Empty;
            }
        }

        SentrySdk.AddBreadcrumb(
            breadcrumb.Message ?? string.Empty,
            breadcrumb.Category,
            breadcrumb.Type,
            data,
            MapBreadcrumbLevel(breadcrumb.Level));
    }

    public void SetUser(string? idHash)
    {
        if (!_initialized)
        {
            return;
        }

        SentrySdk.ConfigureScope(scope =>
        {
            // A null hash resets the scope to an empty user rather than leaving the previous id.
            scope.User = idHash is not null ? new SentryUser { Id = idHash } : new SentryUser();
        });
    }

    public void SetTag(string key, string value)
    {
        if (!_initialized)
        {
            return;
        }

        SentrySdk.ConfigureScope(scope =>
        {
            scope.SetTag(key, value);
        });
    }

    public void EmitSample(
        string name,
        string op,
        IReadOnlyDictionary<string, double> numbers,
        IReadOnlyDictionary<string, string>? tags = null)
    {
        if (!_initialized)
        {
            return;
        }

        // The sample is a transaction that is started and finished within this call, carrying only
        // measurements and tags.
        var tx = SentrySdk.StartTransaction(name, op);
        try
        {
            foreach (var (key, value) in numbers)
            {
                SetNumber(tx, key, value);
            }

            if (tags is not null)
            {
                foreach (var (key, value) in tags)
                {
                    tx.SetTag(key, value);
                }
            }

            // Ok is set only if every measurement and tag was applied. The finally block still
            // finishes the transaction when one of them throws.
            tx.Status = SpanStatus.Ok;
        }
        finally
        {
            tx.Finish();
        }
    }

    private static void SetNumber(ITransactionTracer tx, string key, double value)
    {
        // NaN and infinities are dropped silently; for example, a value of 0.0/0.0 is never sent.
        if (!double.IsFinite(value))
        {
            return;
        }

        tx.SetMeasurement(key, value, default(MeasurementUnit));
    }

    public IObservabilityOperation BeginOperation(string name, string op)
    {
        if (!_initialized)
        {
            return NullObservabilityOperation.Instance;
        }

        // The caller owns the returned operation and must dispose it to finish the transaction.
        return new SentryOperation(SentrySdk.StartTransaction(name, op));
    }

    public async Task<T> WithTraceAsync<T>(string name, string op, Func<Task<T>> fn)
    {
        if (!_initialized)
        {
            return await fn().ConfigureAwait(false);
        }

        var tx = SentrySdk.StartTransaction(name, op);
        // Binds the transaction to the scope so that spans and events raised inside fn attach to
        // it.
        SentrySdk.ConfigureScope(scope =>
        {
            scope.Transaction = tx;
        });

        try
        {
            var result = await fn().ConfigureAwait(false);
            tx.Status = SpanStatus.Ok;
            return result;
        }
        catch (Exception ex)
        {
            tx.Status = SpanStatus.InternalError;
            // Only the message is recorded on the transaction; the bare throw rethrows the
            // original exception with its stack intact.
            tx.SetExtra("exception.message", ex.Message);
            throw;
        }
        finally
        {
            tx.Finish();
        }
    }

    public ObservabilityTraceHeaders GetTraceHeaders()
    {
        if (!_initialized)
        {
            return ObservabilityTraceHeaders.Empty;
        }

        var traceHeader = SentrySdk.GetTraceHeader()?.ToString();
        var baggage = SentrySdk.GetBaggage()?.ToString();
        // Returns Empty when both headers are null or empty; otherwise each empty header becomes
        // null individually.
        if (string.IsNullOrEmpty(traceHeader) && string.IsNullOrEmpty(baggage))
        {
            return ObservabilityTraceHeaders.Empty;
        }

        return new ObservabilityTraceHeaders
        {
            SentryTrace = string.IsNullOrEmpty(traceHeader) ? null : traceHeader,
            Baggage = string.IsNullOrEmpty(baggage) ? null : baggage,
        };
    }

    public async Task<T> ContinueTraceFromHeadersAsync<T>(ObservabilityTraceHeaders? headers, Func<Task<T>> fn)
    {
        // Without usable headers, fn runs with no transaction at all.
        if (!_initialized || headers is null || !headers.HasContent)
        {
            return await fn().ConfigureAwait(false);
        }

        // A missing header is passed as an empty string, and the continued transaction uses these
        // fixed name and operation values.
        var transactionContext = SentrySdk.ContinueTrace(
            headers.SentryTrace ?? string.Empty,
            headers.Baggage ?? string.Empty,
            "continued-trace",
            "continuation");
        var tx = SentrySdk.StartTransaction(transactionContext);
        SentrySdk.ConfigureScope(scope =>
        {
            scope.Transaction = tx;
        });

        try
        {
            return await fn().ConfigureAwait(false);
        }
        finally
        {
            tx.Finish();
        }
    }

    public string NewAuthFlowId()
    {
        // The "D" format gives the 36-character hyphenated form.
        return Guid.NewGuid().ToString("D").ToLowerInvariant();
    }

    public async Task<T> WithAuthFlowIdAsync<T>(string? authFlowId, Func<Task<T>> fn)
    {
        if (!_initialized || string.IsNullOrEmpty(authFlowId))
        {
            return await fn().ConfigureAwait(false);
        }

        // Saves the enclosing id and restores it in finally, so a nested flow "b" inside flow "a"
        // hands "a" back once fn completes.
        var outer = CurrentAuthFlowId.Value;
        CurrentAuthFlowId.Value = authFlowId;
        try
        {
            return await fn().ConfigureAwait(false);
        }
        finally
        {
            CurrentAuthFlowId.Value = outer;
        }
    }

    /// <summary>
    /// Leading element of every captured message's fingerprint; the second element is the
    /// message with email addresses redacted.
    /// </summary>
    internal const string MessageFingerprintPrefix = "torsavan-message";

    /// <summary>
    /// The tag key <see cref="AuthFlowIdProcessor"/> stamps the ambient auth-flow id onto.
    /// </summary>
    public const string AuthFlowIdTag = "auth-flow-id";

    /// <summary>
    /// Values outside the five known severities fall back to Info.
    /// </summary>
    internal static Sentry.SentryLevel MapLevel(ObservabilitySeverity level) => level switch
    {
        ObservabilitySeverity.Debug => Sentry.SentryLevel.Debug,
        ObservabilitySeverity.Information => Sentry.SentryLevel.Info,
        ObservabilitySeverity.Warning => Sentry.SentryLevel.Warning,
        ObservabilitySeverity.Error => Sentry.SentryLevel.Error,
        ObservabilitySeverity.Critical => Sentry.SentryLevel.Fatal,
        _ => Sentry.SentryLevel.Info,
    };

    /// <summary>
    /// Maps a severity onto Sentry's breadcrumb levels.
    /// </summary>
    internal static Sentry.BreadcrumbLevel MapBreadcrumbLevel(ObservabilitySeverity level) => level switch
    {
        ObservabilitySeverity.Debug => Sentry.BreadcrumbLevel.Debug,
        ObservabilitySeverity.Information => Sentry.BreadcrumbLevel.Info,
        ObservabilitySeverity.Warning => Sentry.BreadcrumbLevel.Warning,
        ObservabilitySeverity.Error => Sentry.BreadcrumbLevel.Error,
        ObservabilitySeverity.Critical => Sentry.BreadcrumbLevel.Fatal,
        _ => Sentry.BreadcrumbLevel.Info,
    };

    private static void ApplyContext(Scope scope, IReadOnlyDictionary<string, object> context)
    {
        foreach (var (key, value) in context)
        {
            // Each entry becomes an event extra under its own key, with the value passed through
            // unchanged.
            scope.SetExtra(key, value);
        }
    }

    private static void ApplyTags(Scope scope, IReadOnlyDictionary<string, string> tags)
    {
        foreach (var (key, value) in tags)
        {
            scope.SetTag(key, value);
        }
    }

    private sealed class SentryOperation : IObservabilityOperation
    {
        private readonly Sentry.ITransactionTracer _tx;
        /// <summary>
        /// Guards Dispose, so a second dispose does not finish the transaction twice.
        /// </summary>
        private bool _finished;

        public SentryOperation(Sentry.ITransactionTracer tx)
        {
            _tx = tx;
        }

        public void SetNumber(string key, double value)
        {
            SentryObservabilityService.SetNumber(_tx, key, value);
        }

        public void SetTag(string key, string value)
        {
            _tx.SetTag(key, value);
        }

        public void Fail(Exception exception)
        {
            // Only the status is changed; the transaction is still finished by Dispose.
            _tx.Status = Sentry.SpanStatus.InternalError;
        }

        public void Dispose()
        {
            if (_finished)
            {
                return;
            }

            _finished = true;
            // Ok is applied only when no status was set, so an InternalError from Fail survives
            // disposal.
            if (!_tx.Status.HasValue)
            {
                _tx.Status = Sentry.SpanStatus.Ok;
            }

            _tx.Finish();
        }
    }

    /// <summary>
    /// Ambient per-async-flow auth-flow correlation id. Set by <see cref="WithAuthFlowIdAsync{T}"/>
    /// and read by <see cref="AuthFlowIdProcessor"/> to stamp the <c>auth-flow-id</c> tag onto
    /// events and transactions captured inside the flow.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentAuthFlowId = new();

    /// <summary>
    /// Stamps the ambient auth-flow id onto each Sentry event and transaction as the
    /// <see cref="AuthFlowIdTag"/> at capture time, rather than on the shared scope.
    /// </summary>
    private sealed class AuthFlowIdProcessor : Sentry.Extensibility.ISentryEventProcessor, Sentry.Extensibility.ISentryTransactionProcessor
    {
        /// <summary>
        /// One shared instance is enough because the id it reads comes from the AsyncLocal, not
        /// from instance state.
        /// </summary>
        public static readonly AuthFlowIdProcessor Instance = new();

        public Sentry.SentryEvent? Process(Sentry.SentryEvent @event)
        {
            // Read when the processor runs, on the async flow that captured the event, so events
            // outside any WithAuthFlowIdAsync call get no tag.
            var authFlowId = CurrentAuthFlowId.Value;
            if (authFlowId is not null)
            {
                @event.SetTag(AuthFlowIdTag, authFlowId);
            }

            return @event;
        }

        public Sentry.SentryTransaction? Process(Sentry.SentryTransaction transaction)
        {
            var authFlowId = CurrentAuthFlowId.Value;
            if (authFlowId is not null)
            {
                transaction.SetTag(AuthFlowIdTag, authFlowId);
            }

            return transaction;
        }
    }
}
