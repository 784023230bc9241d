using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using Torsavan.Product.Core.Ai.Llm;
using Microsoft.Extensions.Logging;

namespace Torsavan.Product.Core.Ai.Tracing;

/// <summary>
/// <para>
/// Decorates <see cref="ILlmStreamClient" /> so that every model call streamed through it records
/// itself to an <see cref="ILlmCallSink" />. Callers go through the interface, so none of them has
/// to report for itself.
/// </para>
/// <para>
/// It is an enumerator wrapper: the events pass through unchanged, and the call is reported once
/// the inner enumerator has been disposed, whether the stream completed, failed or was cancelled.
/// </para>
/// </summary>
public sealed class TracingLlmStreamClient : ILlmStreamClient {

    /// <summary>
    /// Why a call that produced a body ended without its completion sentinel.
    /// </summary>
    public const string NoTerminalEvent = "no_terminal_event";

    private readonly ILlmStreamClient _inner;
    private readonly ILlmCallSink _sink;
    private readonly TimeProvider _time;
    private readonly Microsoft.Extensions.Logging.ILogger? _log;

    /// <summary>
    /// Every stream that has started and not yet reported, mapped to the cancellation token it runs
    /// under. The completion source is signalled once the call has been reported, so
    /// <see cref="WaitForCancelledCalls" /> can wait on the ones whose token was cancelled.
    /// </summary>
    private readonly ConcurrentDictionary<TaskCompletionSource, CancellationToken> _active = new();

    public TracingLlmStreamClient(ILlmStreamClient inner, ILlmCallSink sink, TimeProvider? time = null,
        Microsoft.Extensions.Logging.ILogger<TracingLlmStreamClient>? log = null) {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _time = time ?? TimeProvider.System;
        _log = log;
    }

    /// <summary>
    /// Wait, up to the given time, for the calls whose cancellation has been requested to have
    /// recorded themselves. A timeout or a failure while waiting is logged, never thrown.
    /// </summary>
    public void WaitForCancelledCalls(TimeSpan timeout) {
        try {
            // Only entries whose token is cancelled are waited on; a live call that was not
            // cancelled is left running.
            var pending = _active
                .Where(kv => kv.Value.IsCancellationRequested)
                .Select(kv => (Task)kv.Key.Task)
                .ToArray();
            // With nothing pending, WaitAll is skipped and no warning is logged.
            if (pending.Length > 0 && !Task.WaitAll(pending, timeout))
                _log?.LogWarning("[AiTrace] {Count} cancelled model calls did not report within {Timeout}", pending.Length, timeout);
        }
        catch (Exception ex) { _log?.LogWarning(ex, "[AiTrace] Waiting for cancelled model calls failed"); }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<LlmStreamEvent> StreamAsync(LlmRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(request);
        var startedAt = _time.GetUtcNow();

        // Starts as Cancelled so that a stream abandoned by the consumer, or ended by an
        // OperationCanceledException, reports as cancelled without any branch setting it.
        var status = LlmCallStatus.Cancelled;
        LlmStreamEvent? terminal = null;
        string? failureType = null;
        var output = new StringBuilder();
        var toolCalls = new List<LlmToolUseEvent>();

        IAsyncEnumerator<LlmStreamEvent> upstream;
        try {
            upstream = _inner.StreamAsync(request, cancellationToken).GetAsyncEnumerator(cancellationToken);
        }
        catch (Exception ex) {
            // A client whose streaming is an iterator body runs nothing until the first MoveNext,
            // but one that is not async would throw from here, before any stream existed.
            var cancelled = ex is OperationCanceledException;
            Report(request, startedAt, cancelled ? LlmCallStatus.Cancelled : LlmCallStatus.Failed, terminal: null,
                cancelled ? null : FailureTypeOf(ex), string.Empty, []);
            throw;
        }

        // Signalled once this call has been reported, so a waiter for cancelled calls is released.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered only after the enumerator exists; a failure before this point was already
        // reported above, so nothing is left in the live set for a waiter to hang on.
        _active[done] = cancellationToken;

        try {
            while (true) {
                bool more;
                try {
                    // MoveNextAsync is awaited without its own token because GetAsyncEnumerator
                    // already received the cancellation token.
                    more = await upstream.MoveNextAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException) {
                    // Recorded as failed; the exception still reaches the caller.
                    status = LlmCallStatus.Failed;
                    failureType = FailureTypeOf(ex);
                    throw;
                }
                if (!more) {
                    // The stream ended without a stop, error or refusal event.
                    if (terminal is null) {
                        status = LlmCallStatus.Error;
                        failureType = NoTerminalEvent;
                    }
                    break;
                }
                var evt = upstream.Current;
                // Events of other types are not recorded but still pass through to the caller
                // unchanged.
                switch (evt) {
                    case LlmTextEvent text: output.Append(text.Text); break;
                    case LlmToolUseEvent tool: toolCalls.Add(tool); break;
                    // A later terminal event overwrites an earlier one, so the last stop, error or
                    // refusal decides the status and the record's details.
                    case LlmStopEvent:
                        status = LlmCallStatus.Completed;
                        terminal = evt;
                        break;
                    case LlmErrorEvent:
                        status = LlmCallStatus.Error;
                        terminal = evt;
                        break;
                    case LlmRefusalEvent:
                        status = LlmCallStatus.Refused;
                        terminal = evt;
                        break;
                }
                yield return evt;
            }
        }
        finally {
            try {
                // Disposing the inner enumerator runs its own finally blocks first, so anything it
                // reports or throws precedes this call's record.
                await upstream.DisposeAsync().ConfigureAwait(false);
            }
            finally {
                // Whatever happened to the disposal, the call is reported, comes off the live set
                // and stops anyone waiting for it.
                Report(request, startedAt, status, terminal, failureType, output.ToString(), toolCalls);
                // Removed before the signal so that a waiter woken by it never finds this entry
                // still live.
                _active.TryRemove(done, out _);
                done.TrySetResult();
            }
        }
    }

    private void Report(LlmRequest request, DateTimeOffset startedAt, LlmCallStatus status,
        LlmStreamEvent? terminal, string? failureType, string outputText, IReadOnlyList<LlmToolUseEvent> toolCalls) {
        try {
            // A sink failure is logged and swallowed so recording can never replace the stream's
            // own outcome or exception.
            _sink.Record(request.TraceTurnId, BuildRecord(request, startedAt, status, terminal, failureType, outputText, toolCalls));
        }
        catch (Exception ex) {
            _log?.LogWarning(ex, "[AiTrace] Recording a model call failed (status {Status})", status);
        }
    }

    private LlmCallRecord BuildRecord(LlmRequest request, DateTimeOffset startedAt, LlmCallStatus status,
        LlmStreamEvent? terminal, string? failureType, string outputText, IReadOnlyList<LlmToolUseEvent> toolCalls) {
        var (shape, content) = Describe(request, outputText, toolCalls);

        var record = new LlmCallRecord(
            StartedAt: startedAt,
            EndedAt: _time.GetUtcNow(),
            RequestedModel: request.Model,
            Status: status,
            ServedModel: null,
            StopReason: null,
            ErrorType: failureType,
            RequestId: null,
            InputTokens: null, OutputTokens: null,
            CacheCreationInputTokens: null, CacheCreation1hInputTokens: null, CacheReadInputTokens: null,
            Shape: shape,
            Content: content);

        // Usage, served model and request id come only from a stop event; an error without a type
        // is recorded as "provider_error".
        return terminal switch {
            LlmStopEvent stop => record with {
                ServedModel = stop.ModelId,
                StopReason = stop.StopReason,
                RequestId = stop.RequestId,
                InputTokens = stop.InputTokens,
                OutputTokens = stop.OutputTokens,
                CacheCreationInputTokens = stop.CacheCreationInputTokens,
                CacheCreation1hInputTokens = stop.CacheCreation1hInputTokens,
                CacheReadInputTokens = stop.CacheReadInputTokens,
            },
            LlmErrorEvent err => record with { ErrorType = err.ErrorType ?? "provider_error", RequestId = err.RequestId },
            LlmRefusalEvent refusal => record with { ErrorType = refusal.Code },
            _ => record,
        };
    }

    private static string FailureTypeOf(Exception ex) =>
        ex is Exceptions.AiGatewayException typed ? typed.ErrorType : ex.GetType().Name;

    /// <summary>
    /// Split what went out into the shape and the payload. Shape is always computed, so the size
    /// signal exists for every call; Content reproduces the last message's blocks only, with image
    /// data left out, plus the output text and tool calls.
    /// </summary>
    internal static (LlmCallShape Shape, LlmCallContent Content) Describe(
        LlmRequest request, string outputText, IReadOnlyList<LlmToolUseEvent> toolCalls) {

        // An empty message list yields an empty block list, an empty role and zero counts rather
        // than an error.
        var last = request.Messages.Count > 0 ? request.Messages[^1] : null;
        var lastContent = last?.Content ?? [];

        var blocks = new List<LlmContentBlock>(lastContent.Count);
        int userTextChars = 0, toolResults = 0, images = 0;
        foreach (var block in lastContent) {
            switch (block) {
                case LlmTextBlock text:
                    userTextChars += text.Text.Length;
                    blocks.Add(text);
                    break;
                case LlmToolResultBlock result:
                    toolResults++;
                    blocks.Add(result);
                    break;
                case LlmImageBlock image:
                    // The image data itself is dropped; the block is kept.
                    images++;
                    // Emptying Base64Data keeps the image's other fields, so ImageBlocks still
                    // counts it while the record stays small.
                    blocks.Add(image with { Base64Data = string.Empty });
                    break;
                // An unknown block contributes nothing measurable, so it is carried over as-is.
                default:
                    blocks.Add(block);
                    break;
            }
        }

        var shape = new LlmCallShape(
            Messages: request.Messages.Count,
            NewestRole: last?.Role ?? string.Empty,
            NewestTextChars: userTextChars,
            NewestToolResults: toolResults,
            NewestImages: images,
            ToolsOffered: request.Tools?.Count ?? 0,
            OutputTextChars: outputText.Length,
            ToolCalls: toolCalls.Select(t => t.Name).ToArray());

        return (shape, new LlmCallContent(blocks, outputText, toolCalls.ToArray()));
    }
}
