using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Torsavan.Product.Core.Ai.Llm;

namespace Torsavan.Product.Core.Ai.Tracing;

/// <summary>
/// Records a feature's turns for the Stage 63 inspector: each turn becomes one batch carrying
/// every model call it made, and the sink ships it once the turn completes.
///
/// <para>
/// A turn's calls are collected from the recording sinks they are made through — no call site
/// is instrumented. A model call that happens outside any open turn (an unstarted trace, or a
/// caller that holds a client without opening one) is still recorded, as a single-call batch
/// for the <see cref="UntrackedFeature"/> feature.
/// </para>
///
/// <para>
/// A turn that is disposed without <see cref="AiTurnTrace.Complete"/> is sent as an abandoned
/// turn rather than dropped. <see cref="CloseOpenTurns"/> sends every open turn as cancelled
/// at shutdown.
/// </para>
/// </summary>
public sealed class AiTraceRecorder : IAiTraceRecorder, ILlmCallSink
{
    /// <summary>The feature name for a model call no turn was open for.</summary>
    public const string UntrackedFeature = "untracked";

    /// <summary>The failure category for a turn ended by the app shutting down or being replaced.</summary>
    public const string ShutdownCategory = "shutdown";

    /// <summary>How long an open turn may sit before it is assumed to have been abandoned.</summary>
    private static readonly TimeSpan DefaultOpenTurnLimit = TimeSpan.FromHours(2);

    private readonly IAiTraceSink _sink;
    private readonly TimeProvider _time;
    private readonly ILogger? _log;
    private readonly TimeSpan _openTurnLimit;
    private readonly Func<string?>? _currentUser;
    private readonly IAiTraceContentPolicy? _contentPolicy;
    /// <summary>
    /// Removing a turn from this map is what decides which path sends it. Complete, the stale sweep
    /// and shutdown all use TryRemove, so only one of them gets the turn.
    /// </summary>
    private readonly ConcurrentDictionary<string, OpenTurn> _open = new(StringComparer.Ordinal);

    /// <param name="sink">Where completed batches go.</param>
    /// <param name="time">Clock for turn and call timestamps. Defaults to the system clock.</param>
    /// <param name="log">Optional logger for the failure paths that would otherwise be silent.</param>
    /// <param name="openTurnLimit">
    /// An open turn older than this is sent as abandoned the next time any turn starts, so a
    /// turn whose owner forgot both <see cref="AiTurnTrace.Complete"/> and
    /// <see cref="AiTurnTrace.Dispose"/> cannot hold its calls forever.
    /// </param>
    /// <param name="currentUser">
    /// Reads the signed-in user each turn is attributed to, looked up when the turn opens.
    /// </param>
    /// <param name="contentPolicy">
    /// Whether a turn's model content may leave the machine, decided when the turn is sent and
    /// with the configured redaction applied to what is kept. Null — no policy configured —
    /// sends no content at all.
    /// </param>
    public AiTraceRecorder(
        IAiTraceSink sink,
        TimeProvider? time = null,
        ILogger<AiTraceRecorder>? log = null,
        TimeSpan? openTurnLimit = null,
        Func<string?>? currentUser = null,
        IAiTraceContentPolicy? contentPolicy = null)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _time = time ?? TimeProvider.System;
        _log = log;
        _openTurnLimit = openTurnLimit ?? DefaultOpenTurnLimit;
        _currentUser = currentUser;
        _contentPolicy = contentPolicy;
    }

    /// <inheritdoc />
    public AiTurnTrace StartTurn(string feature, string? correlationId = null)
    {
        // A blank feature throws here, before a turn is opened or any stale turn is swept.
        ArgumentException.ThrowIfNullOrWhiteSpace(feature);

        var now = _time.GetUtcNow();
        // The sweep runs before the new turn is added, so it can never close the turn being
        // opened.
        SendStaleTurns(now);

        // A version 7 GUID carries the start time, so turn ids sort in the order the turns opened.
        var turnId = Guid.CreateVersion7(now).ToString();
        // The user and the first content decision are taken once, here. The content policy is
        // asked again when the turn is sent.
        _open[turnId] = new OpenTurn(feature, correlationId, CurrentUser(), now, AllowsContent());
        return new AiTurnTrace(turnId, Complete);
    }

    /// <inheritdoc />
    public void Record(string? turnId, LlmCallRecord call)
    {
        ArgumentNullException.ThrowIfNull(call);

        // A call's span id is taken from its runtime when there is one, but a call with no
        // runtime behind it still needs its own so everything recorded for the turn shares an
        // identifier the inspector can parent by.
        call = call.SpanId is null
            ? call with { SpanId = Guid.CreateVersion7(call.StartedAt).ToString() }
            : call;

        // A turn can be found here while another thread is finishing it. The Closed check under
        // the same lock decides whether the call joins the list or is traced on its own. It is
        // never added to a list that has already been copied.
        if (turnId is not null && _open.TryGetValue(turnId, out var turn))
        {
            lock (turn.Calls)
            {
                if (!turn.Closed)
                {
                    turn.Calls.Add(call);
                    return;
                }
            }
        }

        // No open turn claimed this call. It still gets traced — dropping it would hide calls
        // made through a client whose caller has no trace open — but tagged so the inspector
        // can say "not attributed to a turn" rather than invent a feature.
        _log?.LogWarning(
            "[AiTrace] Model call outside any open turn (turn {TurnId}, status {Status}); traced on its own",
            turnId ?? "(none)", call.Status);

        // CorrelationId below keeps the turn id the caller passed, even one that was already
        // closed, so the inspector can still link the call to it.
        var untrackedId = Guid.CreateVersion7(call.StartedAt).ToString();
        // allowedAtStart defaults to true here, so only the policy at send time decides.
        var (calls, contentIncluded) = GateContent([call], untrackedId);
        Send(new AiTraceBatch(
            TraceId: untrackedId,
            Feature: UntrackedFeature,
            Outcome: OutcomeOf(call.Status),
            FailureCategory: call.ErrorType,
            CorrelationId: turnId,
            StartedAt: call.StartedAt,
            EndedAt: call.EndedAt,
            Calls: calls,
            User: CurrentUser(),
            InputSummary: null,
            OutputSummary: null,
            ContentIncluded: contentIncluded));
    }

    /// <summary>
    /// Sends the turn's batch, exactly once — <see cref="AiTurnTrace.Complete"/> and the
    /// disposal path race here and the loser does nothing.
    /// </summary>
    private void Complete(AiTurnTrace trace, string outcome, string? failureCategory)
    {
        if (!_open.TryRemove(trace.TurnId, out var turn))
        {
            // Another path got here first (a stale sweep or shutdown), so this call loses the
            // race — debug-visible, because a caller finishing twice is a real bug to localise.
            _log?.LogDebug("[AiTrace] Turn {TurnId} was already sent", trace.TurnId);
            return;
        }

        // The summaries are copied at this point. If the turn made no model calls, Finish returns
        // null and nothing is sent, summaries included.
        Send(Finish(trace.TurnId, turn, outcome, failureCategory, _time.GetUtcNow(), trace.InputSummary, trace.OutputSummary));
    }

    /// <inheritdoc />
    public void CloseOpenTurns()
    {
        var now = _time.GetUtcNow();
        // Keys is a snapshot. A turn opened after it is taken stays open.
        foreach (var key in _open.Keys)
        {
            // TryRemove skips any turn that Complete or the sweep has already taken.
            if (_open.TryRemove(key, out var turn))
            {
                // Turns closed at shutdown carry no input or output summaries.
                Send(Finish(key, turn, "cancelled", ShutdownCategory, now, null, null));
            }
        }
    }

    /// <summary>
    /// Sends turns left open past the limit as abandoned. Runs as a side effect of starting a
    /// turn rather than on a timer: a recorder with nothing to trace costs nothing, and the
    /// feature whose turn went stale is by definition still active.
    /// </summary>
    private void SendStaleTurns(DateTimeOffset now)
    {
        foreach (var (turnId, turn) in _open)
        {
            // Only turns strictly older than the limit are swept. With the 2-hour default, a turn
            // opened at 10:00 is swept by a start at 12:00:00.001 but not by one at exactly 12:00.
            if (now - turn.StartedAt <= _openTurnLimit || !_open.TryRemove(turnId, out _))
            {
                continue;
            }

            // EndedAt is the sweep time, not the time of the last call. A turn whose last call
            // ended at 10:05 and which is swept at 13:00 reports 13:00.
            var batch = Finish(turnId, turn, "abandoned", null, now, null, null);
            // A stale turn with no calls is dropped without a warning.
            if (batch is not null)
            {
                _log?.LogWarning(
                    "[AiTrace] Turn {TurnId} ({Feature}) was never completed; sent as abandoned",
                    turnId, turn.Feature);
                Send(batch);
            }
        }
    }

    /// <summary>
    /// Builds a turn's batch, or null when it made no model calls — a turn that stayed on the
    /// deterministic path is not a trace, and a row per conversational turn would drown the
    /// ones the inspector exists to show.
    /// </summary>
    private AiTraceBatch? Finish(
        string turnId,
        OpenTurn turn,
        string outcome,
        string? failureCategory,
        DateTimeOffset endedAt,
        IReadOnlyDictionary<string, object>? inputSummary,
        IReadOnlyDictionary<string, object>? outputSummary)
    {
        LlmCallRecord[] calls;
        lock (turn.Calls)
        {
            // Closed is set before the copy. A Record that takes the lock afterwards sends its
            // call on its own instead of adding it to a list nobody reads again.
            turn.Closed = true;
            // The copy lets redaction run outside the lock.
            calls = [.. turn.Calls];
        }

        if (calls.Length == 0)
        {
            return null;
        }

        var (kept, contentIncluded) = GateContent(calls, turnId, turn.ContentAllowedAtStart);
        return new AiTraceBatch(
            TraceId: turnId,
            Feature: turn.Feature,
            Outcome: outcome,
            FailureCategory: failureCategory,
            CorrelationId: turn.CorrelationId,
            StartedAt: turn.StartedAt,
            EndedAt: endedAt,
            Calls: kept,
            User: turn.User,
            InputSummary: inputSummary,
            OutputSummary: outputSummary,
            ContentIncluded: contentIncluded);
    }

    /// <summary>
    /// Applies the content policy and redaction to a batch's calls. The calls were captured
    /// against the secrets in force when they ran, so a secret put into the settings since can
    /// only be removed here, once.
    ///
    /// <para>
    /// <paramref name="allowedAtStart"/> is the decision taken when the turn began. Content is
    /// kept only when that decision and the policy at send time both allow it.
    /// </para>
    ///
    /// <para>
    /// The second flag reports whether the batch actually carries content, so the inspector can
    /// say so rather than show an empty payload as a gap.
    /// </para>
    /// </summary>
    private (IReadOnlyList<LlmCallRecord> Calls, bool Included) GateContent(
        IReadOnlyList<LlmCallRecord> calls,
        string traceId,
        bool allowedAtStart = true)
    {
        if (!calls.Any(call => call.Content is not null))
        {
            // No call carried content (none was logged when they ran, or the type logs none),
            // so there is nothing to gate and nothing to say.
            return (calls, false);
        }

        // The policy is asked again at send time. Turning content off mid-turn strips a turn that
        // was allowed when it opened.
        if (allowedAtStart && AllowsContent())
        {
            try
            {
                // The null-forgiving operator holds because AllowsContent returns true only when a
                // policy is set.
                Func<string, string> redact = _contentPolicy!.Redact;
                // ToArray forces the lazy Select to run inside the try, so a redaction that throws
                // is caught here.
                return (calls.Select(call => call.Content is null
                        ? call
                        : call with { Content = AiTraceRedaction.Redact(call.Content, redact) })
                    .ToArray(), true);
            }
            catch (Exception ex)
            {
                // A redaction pattern that throws is a mis-set secret, not a reason to lose the
                // trace — and it is never a reason to let the unredacted text through either.
                _log?.LogWarning(ex,
                    "[AiTrace] Redacting turn {TraceId} failed; it is sent without its text", traceId);
            }
        }

        // Used both when content is refused and when redaction failed. Only Content is cleared and
        // every other field of the call is kept.
        return (calls.Select(call => call.Content is null ? call : call with { Content = null }).ToArray(), false);
    }

    /// <summary>
    /// Asks the content policy, treating a policy that throws as "leave it out" — a missing
    /// traces directory or an unreadable settings file is not a reason to drop the trace, and
    /// it is not a reason to send the text either.
    /// </summary>
    private bool AllowsContent()
    {
        if (_contentPolicy is null)
        {
            return false;
        }

        try
        {
            return _contentPolicy.AllowsContent();
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex,
                "[AiTrace] The content policy failed; the turn is sent without its text");
            return false;
        }
    }

    private string? CurrentUser()
    {
        if (_currentUser is null)
        {
            return null;
        }

        try
        {
            var user = _currentUser();
            // A blank user name is recorded as no user.
            return string.IsNullOrWhiteSpace(user) ? null : user;
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex,
                "[AiTrace] Reading the signed-in user failed; the turn is traced without one");
            return null;
        }
    }

    private void Send(AiTraceBatch? batch)
    {
        if (batch is null)
        {
            return;
        }

        try
        {
            _sink.Submit(batch);
        }
        catch (Exception ex)
        {
            // The sink is already best-effort and designed not to throw; this keeps a sink that
            // breaks that contract from taking the recording caller down with it.
            _log?.LogWarning(ex, "[AiTrace] Handing turn {TraceId} to the sink failed", batch.TraceId);
        }
    }

    /// <summary>
    /// Any status other than these three, including values added to the enum later, maps to
    /// "error".
    /// </summary>
    private static string OutcomeOf(LlmCallStatus status) => status switch
    {
        LlmCallStatus.Completed => "success",
        LlmCallStatus.Refused => "refused",
        LlmCallStatus.Cancelled => "cancelled",
        _ => "error",
    };

    /// <summary>
    /// The lock on Calls guards the only mutable state. Closed only ever goes from false to true,
    /// in Finish.
    /// </summary>
    private sealed class OpenTurn(
        string feature,
        string? correlationId,
        string? user,
        DateTimeOffset startedAt,
        bool contentAllowedAtStart)
    {
        /// <summary>All reads and writes of <see cref="Calls"/> and <see cref="Closed"/> hold this.</summary>
        public List<LlmCallRecord> Calls { get; } = [];
        public bool Closed { get; set; }

        public string Feature { get; } = feature;
        public string? CorrelationId { get; } = correlationId;
        public string? User { get; } = user;
        public DateTimeOffset StartedAt { get; } = startedAt;
        public bool ContentAllowedAtStart { get; } = contentAllowedAtStart;
    }
}

/// <summary>Redacts the text fields a content-policy pattern names, leaving structure untouched.</summary>
internal static class AiTraceRedaction
{
    /// <summary>
    /// Each text field passes through redact, and both lists keep their order and count.
    /// </summary>
    public static LlmCallContent Redact(LlmCallContent content, Func<string, string> redact) => new(
        content.NewestMessage.Select(block => Redact(block, redact)).ToArray(),
        redact(content.OutputText),
        content.ToolCalls.Select(call => call with { Arguments = Redact(call.Arguments, redact) })
            .ToArray());

    /// <summary>
    /// Block types not listed here pass through unchanged.
    /// </summary>
    private static Torsavan.Product.Core.Ai.Llm.LlmContentBlock Redact(
        Torsavan.Product.Core.Ai.Llm.LlmContentBlock block, Func<string, string> redact) => block switch
        {
            Torsavan.Product.Core.Ai.Llm.LlmTextBlock text => text with { Text = redact(text.Text) },
            Torsavan.Product.Core.Ai.Llm.LlmToolResultBlock result => result with { Content = redact(result.Content) },
            Torsavan.Product.Core.Ai.Llm.LlmToolUseBlock use => use with { Input = Redact(use.Input, redact) },
            _ => block,
        };

    /// <summary>
    /// Redact every string inside the backend's tool-call arguments. These are the structured
    /// values a model supplied across a tool boundary.
    /// </summary>
    private static IReadOnlyDictionary<string, System.Text.Json.JsonElement> Redact(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> arguments,
        Func<string, string> redact)
    {
        // A new dictionary is built, so the caller's arguments are left as they were.
        Dictionary<string, System.Text.Json.JsonElement> redacted = new(arguments.Count, StringComparer.Ordinal);
        foreach (var (key, value) in arguments)
        {
            // A JsonElement can't be edited, so each value is parsed into a mutable node,
            // rewritten, and serialised back. A JSON null becomes a null node, and the "null"
            // literal keeps it a JSON null.
            using var document = System.Text.Json.JsonDocument.Parse(
                Redact(System.Text.Json.Nodes.JsonNode.Parse(value.GetRawText()), redact)?.ToJsonString() ?? "null");
            // Clone keeps the element usable after the document is disposed at the end of this
            // iteration.
            redacted[key] = document.RootElement.Clone();
        }

        return redacted;
    }

    private static System.Text.Json.Nodes.JsonNode? Redact(
        System.Text.Json.Nodes.JsonNode? node, Func<string, string> redact)
    {
        switch (node)
        {
            case System.Text.Json.Nodes.JsonObject obj:
                // The keys are copied first because assigning obj[property] while enumerating obj
                // would change the collection being enumerated.
                foreach (var property in obj.Select(p => p.Key).ToList())
                {
                    // Only the property's value can be redacted: its name is a field the
                    // receiver defined, not something anyone meant to keep secret, and
                    // rewriting it here would change keys that other code reads back.
                    var text = AsString(obj[property]);
                    if (text is not null)
                    {
                        // Only string values are rewritten. In {"q":"abc","n":3}, only "abc"
                        // reaches redact.
                        obj[property] = System.Text.Json.Nodes.JsonValue.Create(redact(text));
                    }
                    else
                    {
                        // Nested objects and arrays are edited in place, so the return value isn't
                        // needed.
                        Redact(obj[property], redact);
                    }
                }
                return obj;

            case System.Text.Json.Nodes.JsonArray array:
                for (var i = 0; i < array.Count; i++)
                {
                    var text = AsString(array[i]);
                    if (text is not null)
                    {
                        array[i] = System.Text.Json.Nodes.JsonValue.Create(redact(text));
                    }
                    else
                    {
                        Redact(array[i], redact);
                    }
                }
                return array;

            default:
                // A top-level string becomes a new node. Numbers, booleans and nulls are returned
                // as they are.
                return AsString(node) is { } scalar
                    ? System.Text.Json.Nodes.JsonValue.Create(redact(scalar))
                    : node;
        }
    }

    /// <summary>
    /// TryGetValue&lt;string&gt; fails for numbers and booleans, so those are never redacted.
    /// </summary>
    private static string? AsString(System.Text.Json.Nodes.JsonNode? node)
        => node is System.Text.Json.Nodes.JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : null;
}
