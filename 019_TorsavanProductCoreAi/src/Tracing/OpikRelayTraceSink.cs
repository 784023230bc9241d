using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Torsavan.Product.Core.Ai.Tracing;

/// <summary>
/// Sends LLM turns to the Opik compatibility endpoints of the relay. Turns
/// the relay did not take are kept on disk and sent again on the next launch
/// or trace, or dropped by retention when the network never returns. Fire and
/// forget: submitting never awaits and no failure propagates to the model
/// call that produced the batch.
/// </summary>
public sealed class OpikRelayTraceSink : IAiTraceSink
{
    // Used when the options set no retention of their own.
    private static readonly TimeSpan DefaultSpoolRetention = TimeSpan.FromDays(7);

    internal const string TracesPath = "v1/llm-traces/traces";
    internal const string SpansPath = "v1/llm-traces/spans";
    private const string SpoolPattern = "*.json";

    // Zero-padded so the files sort oldest first by name, which is how
    // replay and retention take them. The trace id is appended after it.
    private const string SpoolStampFormat = "yyyyMMddHHmmssfff";

    private readonly HttpClient _http;
    private readonly OpikRelayTraceOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger? _log;

    private int _replayedOnce;

    // One send at a time, including the replays, so the relay sees the trace
    // batch and then its spans rather than both batches racing.
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    // Guards the spool folder listing, the atomic write, and deletion, so a
    // retry never removes the file another send just kept.
    private readonly object _spoolLock = new();

    // Case-insensitive because the spool lives on Windows, where a path is
    // case insensitive anyway. A spooled file is referenced from its send
    // attempt until that send resolves either way, so neither the trim nor a
    // concurrent replay deletes a file another send still holds.
    private readonly ConcurrentDictionary<string, byte> _inFlight =
        new(StringComparer.OrdinalIgnoreCase);

    // One task per Submit that has not written its batch to disk yet, and it
    // stops counting the moment it has, accepted or not. Flush waits on these
    // rather than on the delivery, which would hold a short shutdown for an
    // entire timeout whenever the network was down: the batch is already on
    // disk by then, for the next launch to replay.
    private readonly ConcurrentDictionary<Task, byte> _unwritten = new();

    /// <summary>Plain construction for composition roots without DI.</summary>
    public OpikRelayTraceSink(HttpClient http, OpikRelayTraceOptions options,
        TimeProvider? time = null, ILogger<OpikRelayTraceSink>? log = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(options);
        // Both names are checked here, so a missing setting fails at construction rather than on
        // every background send.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ProjectName, nameof(options));
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ProductSlug, nameof(options));
        _http = http;
        _options = options;
        _time = time ?? TimeProvider.System;
        _log = log;
    }

    /// <summary>Accepts the turn and sends it in the background. Never throws and never blocks on the network.</summary>
    public void Submit(AiTraceBatch batch) => _ = SubmitAsync(batch);

    /// <summary>Submit, returning the task that spools the turn to disk and, once that finishes, sends it and restarts spooled turns that waited. Internal so tests can wait on the whole of it; the interface method is fire and forget.</summary>
    internal Task SubmitAsync(AiTraceBatch batch)
    {
        if (batch is null)
        {
            _log?.LogWarning("[OpikTrace] Submit called with no batch; ignored");
            return Task.CompletedTask;
        }

        // The caller's thread leaves here whatever the spool costs, but the
        // spool itself is the first thing the task does, and being on disk
        // is what Flush waits for before the process goes. Registered up
        // front because it must stop counting whether the handoff below
        // survives the thread pool or not.
        var written = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _unwritten[written.Task] = 0;
        // The continuation removes the entry whichever way the task completes, so _unwritten only
        // holds turns still on their way to disk.
        _ = written.Task.ContinueWith(t => _unwritten.TryRemove(t, out _), TaskScheduler.Default);

        // Building the bodies, serializing them and writing the file all happen on the pool, never
        // on the thread that called Submit.
        return Task.Run(() => SendAsync(batch, written));
    }

    /// <summary>Waits, within the timeout, for every turn that has not reached the spool yet. Spooled whichever way delivery ended, so the process can go.</summary>
    public void Flush(TimeSpan timeout)
    {
        try
        {
            // A snapshot is taken of the pending turns. A turn submitted after this line is not
            // waited for.
            var tasks = _unwritten.Keys.ToArray();
            if (tasks.Length == 0)
            {
                return;
            }

            // On timeout the turns that have not been written yet are left running, and the
            // process may end before they reach disk.
            if (!Task.WaitAll(tasks, timeout))
            {
                _log?.LogWarning("[OpikTrace] {Count} turns were not on disk within {Timeout}",
                    tasks.Length, timeout);
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "[OpikTrace] Waiting for turns to reach the spool failed");
        }
    }

    /// <summary>Starts, at most once per sink instance, the background replay of spooled batches.</summary>
    public void ReplayWaitingOnce() => _ = ReplayWaitingOnceAsync();

    /// <summary>ReplayWaitingOnce, returning the started task so tests can await it.</summary>
    internal Task ReplayWaitingOnceAsync()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and starts the
        // replay; every later call returns a finished task.
        if (Interlocked.Exchange(ref _replayedOnce, 1) == 1)
        {
            return Task.CompletedTask;
        }

        return Task.Run(async () =>
        {
            await _sendGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await ReplaySpoolAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log?.LogWarning(ex, "[OpikTrace] Sending the kept turns failed");
            }
            finally
            {
                _sendGate.Release();
            }
        });
    }

    private async Task SendAsync(AiTraceBatch batch, TaskCompletionSource written)
    {
        string? kept = null;
        OpikRelayTraceSink.SpooledBatch bodies;
        OpikRelayTraceSink.SpooledBatch spoolable;
        try
        {
            try
            {
                bodies = new OpikRelayTraceSink.SpooledBatch(
                    OpikTracePayload.Traces(batch, _options, includeContent: true),
                    OpikTracePayload.Spans(batch, _options, includeContent: true));

                // What gets spooled is the turn minus its text.
                spoolable = batch.ContentIncluded
                    ? new OpikRelayTraceSink.SpooledBatch(
                        OpikTracePayload.Traces(batch, _options, includeContent: false),
                        OpikTracePayload.Spans(batch, _options, includeContent: false))
                    : bodies;
            }
            catch (Exception ex)
            {
                _log?.LogWarning(ex, "[OpikTrace] Could not build the trace for turn {TraceId}; dropped", batch.TraceId);
                return;
            }

            // Keep returns null when spooling is off or the write failed. The send still goes
            // ahead with nothing kept on disk behind it.
            kept = Keep(spoolable, batch.TraceId);
        }
        finally
        {
            // Whatever the spool did, this turn is as written as it gets and
            // Flush must not wait on it any longer.
            written.TrySetResult();
        }

        // The gate is taken only after written is set, so a Flush never waits behind another
        // turn's network timeout.
        await _sendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var delivery = await DeliverAsync(bodies).ConfigureAwait(false);

            // A turn refused with its text is tried once more without it.
            var includedText = batch.ContentIncluded;
            // The second attempt goes without text. Its result replaces the first and decides
            // whether the file is kept or deleted.
            if (delivery == Delivery.Rejected && includedText)
            {
                _log?.LogWarning("[OpikTrace] Turn {TraceId} rejected with its text; sending it without",
                    batch.TraceId);
                delivery = await DeliverAsync(spoolable).ConfigureAwait(false);
                includedText = false;
            }

            switch (delivery)
            {
                case Delivery.Delivered:
                    _log?.LogInformation(
                        "[OpikTrace] Turn {TraceId} ({Feature}, {Calls} model calls, content {Content}) accepted by the relay",
                        batch.TraceId, batch.Feature, batch.Calls.Count, includedText ? "included" : "left out");
                    // The file is deleted before the replay below, which would otherwise find it
                    // no longer in flight and send the batch a second time.
                    Release(ref kept, delete: true);

                    // The relay is reachable now, so turns kept from the
                    // ones that did not go reach it too, oldest first. A
                    // turn that arrived meanwhile waits for the next replay.
                    await ReplaySpoolAsync().ConfigureAwait(false);
                    break;

                case Delivery.Retry:
                    // With nothing kept there is no later replay, so this turn is lost for good.
                    if (kept is null)
                    {
                        // The network is down and nothing could be kept:
                        // spooling is off, or the write failed.
                        _log?.LogWarning("[OpikTrace] Turn {TraceId} could not be sent or kept; dropped",
                            batch.TraceId);
                    }
                    else
                    {
                        _log?.LogInformation("[OpikTrace] Turn {TraceId} kept for retry", batch.TraceId);
                    }
                    break;

                case Delivery.Rejected:
                    // Not a transport problem: retrying the same batch
                    // repeats it.
                    _log?.LogWarning("[OpikTrace] Turn {TraceId} rejected by the relay; dropped", batch.TraceId);
                    Release(ref kept, delete: true);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "[OpikTrace] Sending turn {TraceId} failed; it stays in the spool", batch.TraceId);
        }
        finally
        {
            // A no-op when the spool write itself failed, which is already
            // logged and has no file behind it.
            Release(ref kept, delete: false);
            _sendGate.Release();
        }
    }

    /// <summary>Lets a spooled send be replayed or trimmed again, and optionally deletes its file. The file only leaves the spool once the batch is no longer needed anywhere.</summary>
    private void Release(ref string? kept, bool delete)
    {
        if (kept is null)
        {
            return;
        }

        if (delete)
        {
            TryDelete(kept);
        }

        // Removing the in-flight mark after any deletion keeps the file hidden from trim and
        // replay until it is either gone or free to be retried.
        _inFlight.TryRemove(kept, out _);
        kept = null;
    }

    private async Task<Delivery> DeliverAsync(OpikRelayTraceSink.SpooledBatch bodies)
    {
        // Spans go only after their traces are accepted. When the spans fail after the traces went
        // through, the whole batch counts as not delivered, and any retry posts the traces again.
        var status = await PostAsync(TracesPath, bodies.Traces).ConfigureAwait(false);
        return status == Delivery.Delivered
            ? await PostAsync(SpansPath, bodies.Spans).ConfigureAwait(false)
            : status;
    }

    private async Task<Delivery> PostAsync(string path, string body)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };

            // Tells the relay which product the trace is from.
            request.Headers.Add("X-LLM-Product", _options.ProductSlug);

            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return Delivery.Delivered;
            }

            var status = (int)response.StatusCode;

            // A 4xx points at the batch itself, except for the ones below,
            // which may go through on a later attempt.
            var rejected = status is >= 400 and < 500
                and not 401                                    // a credentials problem, not the batch's
                and not (int)HttpStatusCode.RequestTimeout     // 408: the request may not have arrived at all
                and not (int)HttpStatusCode.TooManyRequests;   // 429: the relay is asking for a pause, not pointing at the batch

            _log?.LogWarning("[OpikTrace] {Path} answered {Status}; {Action}",
                path, status, rejected ? "dropped" : "kept for retry");
            return rejected ? Delivery.Rejected : Delivery.Retry;
        }
        catch (Exception ex)
        {
            // A thrown exception, including a timeout or a cancellation from HttpClient, is
            // treated as the relay being unreachable and never as a rejection.
            _log?.LogWarning(ex, "[OpikTrace] {Path} could not be reached; kept for retry", path);
            return Delivery.Retry;
        }
    }

    /// <summary>Writes the batch where the next launch can send it again, and returns the file it wrote. The caller has no file behind it when this returns null, so it must be prepared for that.</summary>
    private string? Keep(OpikRelayTraceSink.SpooledBatch bodies, string traceId)
    {
        var folder = _options.SpoolDirectory;
        if (string.IsNullOrEmpty(folder))
        {
            _log?.LogDebug("[OpikTrace] No spool folder; turn {TraceId} lives only in memory until it is sent", traceId);
            return null;
        }

        string? keptAt = null;
        lock (_spoolLock)
        {
            try
            {
                Directory.CreateDirectory(folder);

                // The stamp comes from the injected TimeProvider, so tests that move the clock
                // also move retention.
                var spooled = _time.GetUtcNow().ToString(SpoolStampFormat, CultureInfo.InvariantCulture);
                var target = Path.Combine(folder, $"{spooled}-{traceId}.json");
                var temporary = target + ".tmp";
                // Registered before the file exists so that a trim or replay can never list the
                // finished file before it is marked in flight. The finally below withdraws the
                // mark when no file was kept.
                _inFlight[target] = 0;
                try
                {
                    File.WriteAllText(temporary,
                        JsonSerializer.Serialize(bodies), Encoding.UTF8);
                    // The batch is written under a .tmp name and only then moved to its final
                    // name, so the spool pattern only ever matches a file whose content is
                    // complete.
                    File.Move(temporary, target, overwrite: true);
                    keptAt = target;
                }
                finally
                {
                    if (keptAt is null)
                    {
                        _inFlight.TryRemove(target, out _);
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning(ex, "[OpikTrace] Could not write turn {TraceId} to the spool", traceId);
            }

            // Runs even when the write failed, so the spool keeps being held to its retention and
            // cap while the disk is misbehaving.
            TrimSpool(folder);
        }

        return keptAt;
    }

    /// <summary>Sends spooled batches oldest first until one has to wait for a retry. Callers hold the send gate, so a fresh turn waits for the files it was queued behind.</summary>
    private async Task ReplaySpoolAsync()
    {
        var folder = _options.SpoolDirectory;
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return;
        }

        string[] files;
        try
        {
            // A file a send is still waiting on is another turn's, handled
            // by that send when the gate comes free: replaying it here would
            // double the batch.
            files = Directory.GetFiles(folder, SpoolPattern)
                .Where(f => !_inFlight.ContainsKey(f))
                .OrderBy(Path.GetFileName, StringComparer.Ordinal)
                .Take(_options.MaxReplaysPerSend)
                .ToArray();
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "[OpikTrace] Could not list the spool folder {Folder}", folder);
            return;
        }

        var sent = 0;
        foreach (var file in files)
        {
            OpikRelayTraceSink.SpooledBatch? batch;
            try
            {
                batch = JsonSerializer.Deserialize<OpikRelayTraceSink.SpooledBatch>(File.ReadAllText(file));
            }
            catch (JsonException ex)
            {
                // Only the file that is damaged is lost.
                _log?.LogWarning(ex, "[OpikTrace] Spooled batch {File} is unreadable; dropped", Path.GetFileName(file));
                // A file that does not parse is deleted, since reading it again gives the same
                // result.
                TryDelete(file);
                continue;
            }
            catch (Exception ex)
            {
                _log?.LogWarning(ex, "[OpikTrace] Could not read spooled batch {File}", Path.GetFileName(file));
                // Any other read failure may be passing, such as a locked file, so that file stays
                // for a later pass.
                continue;
            }

            // A batch missing either body cannot be posted as a pair, so it is removed rather than
            // retried.
            if (batch is null || string.IsNullOrEmpty(batch.Traces) || string.IsNullOrEmpty(batch.Spans))
            {
                _log?.LogWarning("[OpikTrace] Spooled batch {File} is empty; dropped", Path.GetFileName(file));
                TryDelete(file);
                continue;
            }

            var delivery = await DeliverAsync(batch).ConfigureAwait(false);
            // Only Retry stops the pass. A rejected file is deleted like a delivered one, because
            // sending it again gets the same answer.
            if (delivery == Delivery.Retry)
            {
                // Still unreachable: leave this file and everything behind
                // it, for the next launch.
                break;
            }

            if (delivery == Delivery.Rejected)
            {
                _log?.LogWarning("[OpikTrace] Spooled batch {File} rejected by the relay; dropped",
                    Path.GetFileName(file));
            }
            else
            {
                sent++;
            }
            TryDelete(file);
        }

        if (sent > 0)
        {
            _log?.LogInformation("[OpikTrace] Sent {Count} spooled batches", sent);
        }
    }

    /// <summary>Deletes spooled batches past retention and any beyond the newest MaxSpooledBatches.</summary>
    private void TrimSpool(string folder)
    {
        try
        {
            var retention = _options.SpoolRetention ?? DefaultSpoolRetention;
            var now = _time.GetUtcNow();
            var files = Directory.GetFiles(folder, SpoolPattern)
                .OrderBy(Path.GetFileName, StringComparer.Ordinal)
                .ToList();

            // A file a send still holds is left alone; that send deletes it
            // once it has resolved.
            var expired = files
                .Where(f => !_inFlight.ContainsKey(f))
                .Where(f => SpooledAt(f) is { } at && now - at > retention)
                .ToList();
            // The live list still counts in-flight files toward the cap, but only files not in
            // flight are taken. With a cap of 100 and 105 live files, the five oldest that are not
            // in flight are removed. When some of those five are in flight, fewer files go and the
            // spool stays above the cap until a later trim.
            var live = files.Except(expired).ToList();
            var overflow = live
                .Where(f => !_inFlight.ContainsKey(f))
                .Take(Math.Max(0, live.Count - _options.MaxSpooledBatches))
                .ToList();

            // Temporaries only exist mid-write, under this lock, but one
            // left by a crash between the write and the move is cleaned up
            // on the way past.
            foreach (var leftover in Directory.GetFiles(folder, SpoolPattern + ".tmp"))
            {
                TryDelete(leftover);
            }

            foreach (var file in expired.Concat(overflow))
            {
                TryDelete(file);
            }

            if (expired.Count + overflow.Count > 0)
            {
                _log?.LogWarning(
                    "[OpikTrace] Dropped {Expired} spooled batches past retention and {Overflow} over the cap of {Cap}",
                    expired.Count, overflow.Count, _options.MaxSpooledBatches);
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "[OpikTrace] Could not trim the spool folder {Folder}", folder);
        }
    }

    /// <summary>When a spooled batch was first built, read from its file name. Null for a file this sink did not write.</summary>
    private static DateTimeOffset? SpooledAt(string file)
    {
        var name = Path.GetFileName(file);
        // A name shorter than the 17-character stamp cannot carry one.
        if (name.Length < SpoolStampFormat.Length)
        {
            return null;
        }

        // The stamp was written from UTC, so it is read back as UTC and not shifted by the local
        // time zone.
        return DateTime.TryParseExact(
            name[..SpoolStampFormat.Length],
            SpoolStampFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var at)
            ? new DateTimeOffset(at, TimeSpan.Zero)
            : null;
    }

    private void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "[OpikTrace] Could not delete spooled batch {File}", Path.GetFileName(file));
        }
    }

    /// <summary>A spooled batch: the pre-built trace and span request bodies.</summary>
    internal sealed record SpooledBatch(string Traces, string Spans);

    private enum Delivery { Delivered, Retry, Rejected }
}
