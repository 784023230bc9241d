using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Torsavan.Product.Core.Ai.Interfaces;
using Microsoft.Extensions.Logging;

namespace Torsavan.Product.Core.Ai.Relay;

/// <summary>
/// Keeps one outbound WebSocket to the Relay for one instance.
///
/// The socket is outbound only: the instance accepts no inbound connections. Within it a
/// <c>hello</c> frame goes first, the Relay answers with a session frame, and then the Relay's
/// calls arrive, one answer per call frame.
///
/// <b>One supervisor, nothing in the constructor.</b> The constructor creates no socket, reads no
/// settings and starts no task. <see cref="Start"/> runs the supervisor.
///
/// <b>Stopping.</b> <see cref="StopAsync"/> publishes stopping, closes the current socket within a
/// grace, then cancels, aborts and waits for the supervisor and the last call. The synchronous
/// <see cref="Dispose"/> waits for that stop only up to a short bound.
///
/// <b>One socket at a time.</b> The current socket is read and replaced under the connection lock;
/// a close with 4409 after the session frame means another connection of this instance replaced it.
///
/// <b>Set-then-read.</b> <see cref="OnSignedOut"/> publishes the sign-out before it closes a socket
/// that connected while signed in; a call examines it before it runs. <see cref="StopAsync"/>
/// publishes stopping before it closes; <see cref="RunAsync"/> examines it before it connects.
///
/// <b>Network signals.</b> A network change or a resume aborts the current socket, after a running
/// call has answered, so the next one rides the new path; a drop for that reason takes its own
/// backoff schedule.
/// </summary>
public sealed class RelayConnector : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Must name the connector turned off in the options: a toggle and its text that disagree
    /// confuse the caller more than either alone.
    /// </summary>
    internal const string DisabledText = "The AI connector is turned off for this account.";

    /// <summary>
    /// Sent as the answer to a call refused because the account signed out after its socket
    /// connected.
    /// </summary>
    internal const string SignedOutText = "This call was not run: the Torsavan account signed out after it arrived.";

    /// <summary>Connecting. Bounds how long the upgrade may take.</summary>
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Waiting for the Relay's first session frame after the hello is sent.</summary>
    internal static readonly TimeSpan SessionTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The floor between two discretionary retries taken because the instance signed in.</summary>
    internal static readonly TimeSpan SignInRetrySpacing = TimeSpan.FromMinutes(1);

    /// <summary>The floor between two path-change reactions taken on network signals.</summary>
    internal static readonly TimeSpan NetworkSignalSpacing = TimeSpan.FromSeconds(5);

    private const string NoBearerReason = "no bearer";
    private const string ConnectionLostReason = "connection lost";
    private const string ConnectFailedReason = "connect failed";
    private const string ConnectTimedOutReason = "connect timed out";
    /// <summary>
    /// The cap, 4194304 bytes, is 4 × 1024 × 1024 (4 MiB). It is compared with the encoded frame,
    /// not the JSON object.
    /// </summary>
    private const int MaxAnswerBytes = 4194304;
    private const int ResultTooLargeCode = -32001;
    private static readonly TimeSpan DisposeGrace = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan CloseGrace = TimeSpan.FromSeconds(1);

    private readonly RelayConnectorOptions _options;
    private readonly IBearerTokenProvider _tokens;
    private readonly RemoteToolHost _host;
    private readonly IRelayConnectorObserver _observer;
    private readonly ILogger<RelayConnector> _log;
    private readonly TimeProvider _time;
    private readonly RelayBackoff _backoff;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly object _wakeLock = new();
    private readonly object _stateLock = new();
    private readonly object _connectionLock = new();
    private readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private Uri? _socketUri;
    private int _started;
    private int _stopRequested;
    private int _disposed;
    /// <summary>
    /// Starts true, so the first run connects without waiting for a sign-in event. Only OnSignedOut
    /// clears it.
    /// </summary>
    private volatile bool _signedIn = true;
    private volatile bool _stopping;
    private long _signOuts;

    private Task _loop = Task.CompletedTask;
    private volatile Task _callTail = Task.CompletedTask;

    private RelaySocketSession? _current;
    private CancellationTokenSource? _connectionEnd;
    private RelaySocketSession? _retired;
    private long _generation;
    private long _droppedForSignal;
    private bool _forceRefresh;
    private DateTimeOffset? _lastSignInRetry;
    private long? _lastNetworkSignal;
    private int _watchingNetwork;
    private RelayConnectorState _state;
    private string? _reason;

    /// <summary>
    /// Builds the connector; no socket, no setting read, no task. <see cref="Start"/> runs it.
    ///
    /// <paramref name="now"/> and <paramref name="jitter"/> are the seams the tests use; the
    /// production ones are the system clock and a new random source.
    /// </summary>
    public RelayConnector(
        RelayConnectorOptions options,
        IBearerTokenProvider tokenProvider,
        RemoteToolHost host,
        IRelayConnectorObserver observer,
        ILogger<RelayConnector> logger,
        TimeProvider? timeProvider = null,
        Func<double>? jitter = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _tokens = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _observer = observer ?? throw new ArgumentNullException(nameof(observer));
        _log = logger ?? throw new ArgumentNullException(nameof(logger));
        _time = timeProvider ?? TimeProvider.System;
        _backoff = new RelayBackoff(jitter ?? new Random().NextDouble);
        // Fresh for each connector object, so a restart of the product or a new connector is a
        // different instance to the Relay.
        InstanceId = Guid.NewGuid().ToString("N");
    }

    /// <summary>This connector's instance id, the one its hello carries.</summary>
    public string InstanceId { get; }

    /// <summary>The id's tail, as it appears in the logs.</summary>
    public string ShortId => InstanceId[^4..];

    /// <summary>Where the connector is. Read it; it is not configuration anyone sets.</summary>
    public RelayConnectorState State
    {
        get { lock (_stateLock) return _state; }
    }

    /// <summary>
    /// The delay the last connection attempt chose. Internal and for tests.
    /// </summary>
    internal TimeSpan NextAttemptDelay { get; private set; }

    /// <summary>
    /// Runs before waiting for sign-in; a test uses it to publish before <see cref="OnSignedIn"/>.
    /// </summary>
    internal Action? BeforeWaitingForSignIn { get; set; }

    /// <summary>
    /// Starts the supervisor. At most once; a second call, or a start after a stop, does nothing.
    ///
    /// A missing address, one the wire cannot turn into a socket address, or a destination the
    /// options do not permit is not started: it is logged and the connector sits off.
    /// </summary>
    public void Start()
    {
        // A stop before any start leaves the connector never started. The start flag is taken
        // second, so a start refused for a stop does not claim it.
        if (Volatile.Read(ref _stopRequested) == 1)
            return;
        if (Interlocked.Exchange(ref _started, 1) == 1)
            return;

        if (_options.RelayBaseUri is null)
        {
            SetState(RelayConnectorState.Off, "no relay address");
            return;
        }

        // A null result from BuildSocketUri means the address was refused. The log message states
        // the accepted form: https, or loopback http, with no query.
        _socketUri = RelayWire.BuildSocketUri(_options.RelayBaseUri);
        if (_socketUri is null)
        {
            _log.LogError("[relay] {ShortId} relay address {RelayBaseUri} is not https (or loopback http) without a query; the connector stays off",
                ShortId, _options.RelayBaseUri);
            SetState(RelayConnectorState.Off, "invalid relay address");
            return;
        }

        if (!_options.PermitsDestination(_socketUri))
        {
            _log.LogError("[relay] {ShortId} relay host {Scheme}://{Host} is not one this build trusts; the connector stays off",
                ShortId, _socketUri.Scheme, _socketUri.Host);
            SetState(RelayConnectorState.Off, "untrusted relay address");
            return;
        }

        WatchNetwork();
        _loop = Task.Run(RunAsync);
    }

    /// <summary>
    /// The account has signed in. Wakes a connector waiting for sign-in or retrying for want of a
    /// bearer; otherwise wakes a connecting or connected one at most once per
    /// <see cref="SignInRetrySpacing"/>.
    /// </summary>
    public void OnSignedIn()
    {
        _signedIn = true;

        RelayConnectorState state;
        string? reason;
        lock (_stateLock)
        {
            state = _state;
            reason = _reason;
        }

        if (state is RelayConnectorState.WaitingForSignIn
            || (state == RelayConnectorState.Retrying && reason == NoBearerReason))
        {
            Wake();
            return;
        }

        if (state is not (RelayConnectorState.Connected or RelayConnectorState.Connecting))
            return;

        var now = _time.GetUtcNow();
        lock (_wakeLock)
        {
            // Inside the wake lock so two sign-ins at once cannot both pass the one-minute floor.
            // For example, sign-ins at 0 s and 40 s wake once; a third at 70 s wakes again.
            if (_lastSignInRetry is { } last && now - last < SignInRetrySpacing)
            {
                _log.LogDebug("[relay] {ShortId} sign-in retry skipped: the last one was {SinceMs} ms ago",
                    ShortId, (long)(now - last).TotalMilliseconds);
                return;
            }
            _lastSignInRetry = now;
        }

        Wake();
    }

    /// <summary>
    /// The account has signed out. Closes the current socket, if there is one, and wakes the
    /// supervisor, which then waits for the next sign-in.
    /// </summary>
    public void OnSignedOut()
    {
        // Published before the socket is read, so a call checks it before it runs.
        Interlocked.Increment(ref _signOuts);
        _signedIn = false;

        RelaySocketSession? session;
        lock (_connectionLock)
            session = _current;

        if (session is not null)
            _ = Task.Run(async () => await CloseForSignOutAsync(session).ConfigureAwait(false));

        Wake();
    }

    /// <summary>
    /// The machine resumed from sleep: the socket almost certainly did not survive the suspension,
    /// and the next one rides the now-ready path rather than waiting for the stale one to fail.
    /// </summary>
    public void OnSystemResumed() => OnNetworkSignal("resume");

    /// <summary>
    /// The network's addresses changed. Aborts the current socket — once a running call's answer
    /// has been sent — so the next connection rides the new path. A connector waiting to retry
    /// after a lost connection connects now instead.
    /// </summary>
    internal void OnNetworkAddressChanged() => OnNetworkSignal("address change");

    /// <summary>
    /// Stops the supervision and the current socket: closes it normally and waits up to
    /// <paramref name="grace"/>, then cancels, aborts and waits for the supervisor and the last call.
    /// A second call waits for the first one's stop.
    /// </summary>
    public async Task StopAsync(TimeSpan grace)
    {
        if (Interlocked.Exchange(ref _stopRequested, 1) == 1)
        {
            await _stopped.Task.ConfigureAwait(false);
            return;
        }

        // Started before the close is sent, so the grace bounds the close itself, not what follows
        // it.
        var graceTask = Task.Delay(grace, _time);

        _stopping = true;
        UnwatchNetwork();
        Wake();

        RelaySocketSession? socket;
        lock (_connectionLock)
            socket = _current;

        var closing = socket?.CloseAsync((int)WebSocketCloseStatus.NormalClosure, _lifetime.Token) ?? Task.CompletedTask;
        await Task.WhenAny(QuietAsync(closing), graceTask).ConfigureAwait(false);

        // Cancels the supervisor and every running call, aborts whatever the close did not finish,
        // then waits for the supervisor and the last call to return.
        _lifetime.Cancel();
        lock (_connectionLock)
            _current?.Abort();

        // Waits for the supervisor and the last call after the abort. Both end through the
        // lifetime cancel, so this wait is not bounded by the grace.
        await QuietAsync(Task.CompletedTask).ConfigureAwait(false);

        // Disposed only once the call tail has finished, because a call can still hold this
        // socket.
        _retired?.Dispose();
        _retired = null;

        SetState(RelayConnectorState.Stopped, null);
        _stopped.TrySetResult();
    }

    /// <summary>
    /// Waits for the close, then for the supervisor and the last call. A cancelled close is logged
    /// and not rethrown.
    /// </summary>
    private async Task QuietAsync(Task closing)
    {
        try
        {
            await closing.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _log.LogDebug("[relay] {ShortId} stop close cancelled", ShortId);
        }
        await _loop.ConfigureAwait(false);
        await _callTail.ConfigureAwait(false);
    }

    /// <summary>
    /// Stops, waiting up to a second for the close, and waits for the stop to finish.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;

        await StopAsync(DisposeGrace).ConfigureAwait(false);

        _lifetime.Dispose();
    }

    /// <summary>
    /// Synchronous disposal: it waits for the stop only up to a short bound; a stop still running
    /// after that finishes on its own and releases the lifetime when it does.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;

        var stop = StopAsync(DisposeGrace);
        // Bounded by DisposeGrace for the whole stop. The close alone may use that same grace, so
        // a slow supervisor or call leaves this wait early.
        if (stop.Wait(DisposeGrace))
        {
            _lifetime.Dispose();
            return;
        }

        _log.LogInformation("[relay] {ShortId} still stopping after {WaitMs} ms; disposing returns and the stop finishes on its own",
            ShortId, (long)DisposeGrace.TotalMilliseconds);
        // The lifetime source is disposed only once the stop finishes, since the supervisor and
        // the calls still read its token until then.
        stop.ContinueWith(_ => _lifetime.Dispose(), CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private async Task RunAsync()
    {
        var lifetime = _lifetime.Token;

        try
        {
            while (!_stopping)
            {
                if (!_signedIn)
                {
                    BeforeWaitingForSignIn?.Invoke();
                    SetState(RelayConnectorState.WaitingForSignIn, "signed out");
                    // Rechecked after publishing WaitingForSignIn. A sign-in that read the
                    // previous state would not have woken anyone, and without this the supervisor
                    // would wait forever while signed in.
                    if (!_signedIn)
                        await WaitAsync(Timeout.InfiniteTimeSpan, lifetime).ConfigureAwait(false);
                    continue;
                }

                if (!ReadEnabled())
                {
                    // The wait is armed before the state is published. A wake from someone
                    // reacting to the new state is then taken by this wait rather than dropped.
                    var recheck = WaitAsync(_options.EnablementRecheckInterval, lifetime);
                    SetState(RelayConnectorState.Off, "turned off for the account");
                    await recheck.ConfigureAwait(false);
                    continue;
                }

                await RetirePreviousAsync().ConfigureAwait(false);
                if (_stopping)
                    break;
                // Drains a wake left over from before this attempt, so it cannot cut short the
                // wait that follows this connection. A wake arriving from here on still counts.
                _wake.Wait(0);

                var outcome = await ConnectOnceAsync(lifetime).ConfigureAwait(false);
                if (_stopping)
                    break;

                // Abandoned, Off and WaitingForSignIn loop again at once, with no backoff. The top
                // of the loop then decides between waiting for sign-in, rechecking enablement and
                // connecting.
                if (!_signedIn || outcome.State is RelayConnectorState.Off or RelayConnectorState.WaitingForSignIn)
                    continue;

                if (outcome.State == RelayConnectorState.Replaced)
                {
                    SetState(RelayConnectorState.Replaced, outcome.Reason);
                    _log.LogWarning("[relay] {ShortId} replaced by a reconnect of this instance; the connector will not connect again", ShortId);
                    return;
                }

                // SessionCap waits with no timer, so only a wake such as a sign-in, a network
                // signal or the stop starts the next attempt. A drop this connector caused for a
                // network signal takes its own schedule, not the lost-connection one.
                var delay = outcome.State switch
                {
                    RelayConnectorState.Retrying when outcome.DroppedForSignal => _backoff.AfterOwnDrop(),
                    RelayConnectorState.Retrying => _backoff.NextRetry(outcome.SessionLifetime),
                    RelayConnectorState.SessionCap => Timeout.InfiniteTimeSpan,
                    _ => _backoff.NextLong(),
                };

                // A refused bearer is dropped, and the next attempt asks for a fresh one.
                if (outcome.State == RelayConnectorState.NotAuthorised)
                {
                    // After a refusal the cached bearer is invalidated, and the next GetTokenAsync
                    // asks for a forced refresh.
                    InvalidateToken();
                    _forceRefresh = true;
                }

                NextAttemptDelay = delay;
                // Same order as the recheck above: arm the wait, then publish the state. An
                // OnSignedIn or network signal that reads the new state wakes this very wait.
                var wait = WaitAsync(delay, lifetime);
                SetState(outcome.State, outcome.Reason);
                _log.Log(outcome.State == RelayConnectorState.ProtocolFault ? LogLevel.Warning : LogLevel.Information,
                    "[relay] {ShortId} {State} ({Reason}); next attempt in {DelayMs} ms",
                    ShortId, outcome.State, outcome.Reason,
                    delay == Timeout.InfiniteTimeSpan ? -1L : (long)delay.TotalMilliseconds);
                await wait.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            _log.LogDebug("[relay] {ShortId} supervisor stopped", ShortId);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[relay] {ShortId} supervisor failed; the connector stays off", ShortId);
            SetState(RelayConnectorState.Off, "connector failed");
        }
    }

    /// <summary>
    /// Waits for the previous connection's last call to finish before reconnecting, and drops its
    /// socket.
    /// </summary>
    private async Task RetirePreviousAsync()
    {
        await _callTail.ConfigureAwait(false);
        _retired?.Dispose();
        _retired = null;
    }

    /// <summary>One connection from first dial to its end; every error leaves as an outcome.</summary>
    private async Task<ConnectionOutcome> ConnectOnceAsync(CancellationToken lifetime)
    {
        var hello = EncodeHello();
        if (hello is null)
            return ConnectionOutcome.Retry("tool catalog failed");

        // Read before the bearer is fetched and before the socket connects. Any sign-out from this
        // point on changes the count, so every call on this connection can tell it is stale and is
        // refused.
        var signOutsAtConnect = Interlocked.Read(ref _signOuts);

        var token = await GetTokenAsync(lifetime).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
            return ConnectionOutcome.Retry(NoBearerReason);

        SetState(RelayConnectorState.Connecting, null);

        var socket = new ClientWebSocket();
        // The product's own bearer, sent only on the establishing request.
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        // The client's own keep-alive pings are off.
        socket.Options.KeepAliveInterval = Timeout.InfiniteTimeSpan;
        // Keeps the upgrade's HTTP status, so a refusal can be told from a dead link.
        socket.Options.CollectHttpResponseDetails = true;

        // Redirects are off in the default invoker, so an upgrade that redirects fails with its
        // status instead of following elsewhere.
        var invoker = _options.CreateInvoker?.Invoke()
            ?? new HttpMessageInvoker(new SocketsHttpHandler { AllowAutoRedirect = false });

        using (var timeout = new CancellationTokenSource(ConnectTimeout, _time))
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(lifetime, timeout.Token))
        {
            try
            {
                await socket.ConnectAsync(_socketUri!, invoker, connect.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                socket.Dispose();
                invoker.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                // The status is read before the socket is disposed. A status of 0 means no HTTP
                // response came back, which marks a dead link rather than a refusal.
                var status = (int)socket.HttpStatusCode;
                socket.Dispose();
                invoker.Dispose();

                // Checked before the status, so hitting the connect bound always reads as a
                // timeout, whatever the socket reports.
                if (timeout.IsCancellationRequested)
                    return ConnectionOutcome.Retry(ConnectTimedOutReason);

                if (status != 0)
                {
                    var state = ClassifyHttpStatus(status);
                    return new ConnectionOutcome(state, $"HTTP {status} at the upgrade", null);
                }

                _log.LogInformation("[relay] {ShortId} connect failed ({ExceptionType})", ShortId, ex.GetType().Name);
                return ConnectionOutcome.Retry(ConnectFailedReason);
            }
        }

        var session = new RelaySocketSession(socket, invoker, Interlocked.Increment(ref _generation), _log, ShortId);
        var connectionEnd = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        lock (_connectionLock)
        {
            _current = session;
            _connectionEnd = connectionEnd;
        }

        try
        {
            return await RunSessionAsync(session, hello, signOutsAtConnect, connectionEnd.Token, lifetime)
                .ConfigureAwait(false);
        }
        finally
        {
            lock (_connectionLock)
            {
                _current = null;
                _connectionEnd = null;
            }

            connectionEnd.Dispose();
            // The socket is not disposed here. A queued call may still be sending its answer on
            // it, so RetirePreviousAsync disposes it only after the call tail has finished.
            _retired = session;
        }
    }

    private byte[]? EncodeHello()
    {
        try
        {
            return RelayWire.EncodeHello(InstanceId, _options.AppVersionLabel, _host.ToolNames);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[relay] {ShortId} building the tool catalog failed; this attempt is retried", ShortId);
            return null;
        }
    }

    /// <summary>
    /// The socket's life under this instance: the hello, the session, then its frames until one of
    /// the ways the socket can end comes down the channel.
    /// </summary>
    private async Task<ConnectionOutcome> RunSessionAsync(
        RelaySocketSession session,
        byte[] hello,
        long signOutsAtConnect,
        CancellationToken connectionEnd,
        CancellationToken lifetime)
    {
        session.StartReading();

        // A sign-out or a stop that landed while connecting did not see this socket; close it now.
        if (!_signedIn || _stopping)
        {
            await session.CloseAsync((int)WebSocketCloseStatus.NormalClosure, lifetime).ConfigureAwait(false);
            return ConnectionOutcome.Abandoned;
        }

        using var sessionWait = new CancellationTokenSource(SessionTimeout, _time);
        using var first = CancellationTokenSource.CreateLinkedTokenSource(connectionEnd, sessionWait.Token);

        if (!await session.SendAsync(hello, lifetime).ConfigureAwait(false))
        {
            session.Abort();
            return ConnectionOutcome.Retry("hello not sent");
        }
        _log.LogInformation("[relay] {ShortId} gen {Generation} hello sent ({Bytes} bytes)",
            ShortId, session.Generation, hello.Length);

        RelayInbound incoming;
        try
        {
            // Bounded by the session timeout and also ended by a sign-out's connection cancel. The
            // catches below tell the three apart: the stop rethrows, the connection end is
            // abandoned, and the timeout retries.
            incoming = await session.Inbound.ReadAsync(first.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException) when (connectionEnd.IsCancellationRequested)
        {
            return ConnectionOutcome.Abandoned;
        }
        catch (OperationCanceledException)
        {
            // Only the session timeout reaches here. The socket is aborted, not closed, because
            // the Relay never answered the hello.
            session.Abort();
            return ConnectionOutcome.Retry("no session frame");
        }

        switch (incoming.Kind)
        {
            case RelayInboundKind.Closed:
                return new ConnectionOutcome(ClassifyCloseBeforeSession(incoming.CloseCode),
                    CloseReason(incoming.CloseCode), null);

            case RelayInboundKind.Oversize:
                return new ConnectionOutcome(RelayConnectorState.ProtocolFault, "inbound message over the cap", null);

            case RelayInboundKind.Call:
                _log.LogWarning("[relay] {ShortId} gen {Generation} call {CallId} arrived before the session frame",
                    ShortId, session.Generation, incoming.CallId);
                session.Abort();
                return new ConnectionOutcome(RelayConnectorState.ProtocolFault, "call before the session frame", null);
        }

        var sessionId = incoming.SessionId;
        var sessionStarted = _time.GetTimestamp();
        _log.LogInformation("[relay] {ShortId} gen {Generation} connected, session {SessionId}",
            ShortId, session.Generation, sessionId);
        SetState(RelayConnectorState.Connected, null);

        while (true)
        {
            RelayInbound message;
            try
            {
                message = await session.Inbound.ReadAsync(connectionEnd).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                return ConnectionOutcome.Abandoned;
            }

            var lived = _time.GetElapsedTime(sessionStarted);
            switch (message.Kind)
            {
                case RelayInboundKind.Call:
                    // Enablement is read per call. A call arriving once the feature is off is
                    // refused and ends the connection with the Off outcome, and the supervisor
                    // then rechecks on its interval.
                    if (!ReadEnabled())
                    {
                        // Refuses the call, closes the socket and waits briefly for the close to be answered.
                        await RefuseAsDisabledAsync(session, message.CallId, message.Request, lifetime).ConfigureAwait(false);
                        await AwaitCloseAnswerAsync(session, connectionEnd, lifetime).ConfigureAwait(false);
                        session.Dispose();
                        return new ConnectionOutcome(RelayConnectorState.Off, "turned off for the account", lived);
                    }

                    // Sequential, in arrival order; the call answers on its own task, so the read
                    // loop for the next frame runs at once.
                    var previous = _callTail;
                    var callId = message.CallId;
                    var request = message.Request;
                    // Chains each call onto the previous tail, so calls run one at a time in
                    // arrival order while the read loop goes on. _callTail is always the last call
                    // queued, and both the stop and a reconnect wait on it.
                    _callTail = Task.Run(() => RunAfterAsync(previous, session, callId, request, signOutsAtConnect));
                    break;

                case RelayInboundKind.Closed:
                {
                    bool dropped;
                    lock (_connectionLock)
                        dropped = _droppedForSignal == session.Generation;
                    return new ConnectionOutcome(ClassifyCloseAfterSession(message.CloseCode),
                        CloseReason(message.CloseCode), lived) { DroppedForSignal = dropped };
                }

                case RelayInboundKind.Oversize:
                    return new ConnectionOutcome(RelayConnectorState.ProtocolFault, "inbound message over the cap", lived);

                default:
                    _log.LogWarning("[relay] {ShortId} gen {Generation} ignored a second session frame",
                        ShortId, session.Generation);
                    break;
            }
        }
    }

    private async Task RefuseAsDisabledAsync(
        RelaySocketSession session, string callId, JsonObject? request, CancellationToken lifetime)
    {
        // Waits for the calls already queued, so the refusal goes out after their answers and the
        // close never cuts one of them off.
        await _callTail.ConfigureAwait(false);

        _log.LogInformation("[relay] {ShortId} gen {Generation} call {CallId} refused: the connector is turned off for the account",
            ShortId, session.Generation, callId);

        var answer = _host.Refuse(callId, request, DisabledText, "disabled");
        await SendAnswerAsync(session, callId, answer.Response, lifetime).ConfigureAwait(false);
        if (answer.Report is { } report)
            NotifyCallCompleted(report);

        await session.CloseAsync((int)WebSocketCloseStatus.NormalClosure, lifetime).ConfigureAwait(false);
    }

    private async Task AwaitCloseAnswerAsync(
        RelaySocketSession session, CancellationToken connectionEnd, CancellationToken lifetime)
    {
        using var grace = new CancellationTokenSource(CloseGrace, _time);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(connectionEnd, grace.Token);

        try
        {
            while (true)
            {
                var incoming = await session.Inbound.ReadAsync(wait.Token).ConfigureAwait(false);
                if (incoming.Kind is RelayInboundKind.Closed or RelayInboundKind.Oversize)
                    break;
                _log.LogDebug("[relay] {ShortId} gen {Generation} ignored a {InboundKind} after closing",
                    ShortId, session.Generation, incoming.Kind);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            _log.LogDebug("[relay] {ShortId} gen {Generation} close not answered within {GraceMs} ms; letting the socket go",
                ShortId, session.Generation, (long)CloseGrace.TotalMilliseconds);
        }
    }

    /// <summary>
    /// One call, answered, reported; nothing is thrown here. Awaiting the previous call first keeps
    /// the calls one at a time, in arrival order.
    ///
    /// A call that arrives after the account signed out, or on a socket that connected before a
    /// sign-out, is refused. A failure before the answer was sent gets a generic failure answer;
    /// once it was sent, nothing is sent twice.
    /// </summary>
    private async Task RunAfterAsync(
        Task previous, RelaySocketSession session, string callId, JsonObject? request, long signOutsAtConnect)
    {
        await previous.ConfigureAwait(false);
        var lifetime = _lifetime.Token;
        var answered = false;

        try
        {
            // A sign-out since the connect, even one followed by a new sign-in, changes the count
            // and refuses the call. It only ever runs for the account whose bearer opened the
            // socket.
            if (!_signedIn || Interlocked.Read(ref _signOuts) != signOutsAtConnect)
            {
                _log.LogInformation("[relay] {ShortId} gen {Generation} call {CallId} refused: signed out since its socket connected",
                    ShortId, session.Generation, callId);

                var refusal = _host.Refuse(callId, request, SignedOutText, "signed_out");
                await SendAnswerAsync(session, callId, refusal.Response, lifetime).ConfigureAwait(false);
                answered = true;
                if (refusal.Report is { } reported)
                    NotifyCallCompleted(reported);
                return;
            }

            _log.LogDebug("[relay] {ShortId} gen {Generation} call {CallId} started", ShortId, session.Generation, callId);

            var answer = await _host.AnswerAsync(callId, request, lifetime).ConfigureAwait(false);
            await SendAnswerAsync(session, callId, answer.Response, lifetime).ConfigureAwait(false);
            answered = true;

            if (answer.Report is { } report)
                NotifyCallCompleted(report);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            _log.LogInformation("[relay] {ShortId} call {CallId} cancelled by stop", ShortId, callId);
        }
        catch (Exception ex)
        {
            // Logged by type only, not with the message.
            _log.LogError("[relay] {ShortId} call {CallId} failed ({ExceptionType})", ShortId, callId, ex.GetType().Name);

            // The exception's message never leaves; the generic one does.
            if (!answered && !lifetime.IsCancellationRequested)
                await SendFailureAsync(session, callId, lifetime).ConfigureAwait(false);
        }
    }

    private async Task SendFailureAsync(RelaySocketSession session, string callId, CancellationToken lifetime)
    {
        try
        {
            var text = _options.ProductDisplayName + " could not run this call. Try again.";
            var answer = RelayWire.ResultResponse(callId, RemoteToolHost.ToolResult(text, true));
            await SendAnswerAsync(session, callId, answer, lifetime).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning("[relay] {ShortId} call {CallId} failure answer not sent ({ExceptionType})",
                ShortId, callId, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Sends one answer frame, substituting the error form when it is over the cap: a heavy
    /// structured read can serialise past it, and a result the Relay refuses never settles the one
    /// call. The substitute is an error the model reads.
    /// </summary>
    private async Task SendAnswerAsync(
        RelaySocketSession session, string callId, JsonObject response, CancellationToken lifetime)
    {
        var frame = RelayWire.EncodeResult(callId, response);
        // The substitute reports the original size. It is small and not checked against the cap
        // again.
        if (frame.Length > MaxAnswerBytes)
        {
            _log.LogWarning("[relay] {ShortId} call {CallId} result is {Bytes} bytes, over the {CapBytes}-byte cap; answering too large",
                ShortId, callId, frame.Length, MaxAnswerBytes);

            var fit = RelayWire.ErrorResponse(callId, ResultTooLargeCode,
                RelayWire.ResultTooLargeMessage(frame.Length));
            frame = RelayWire.EncodeResult(callId, fit);
        }

        if (await session.SendAsync(frame, lifetime).ConfigureAwait(false))
            _log.LogDebug("[relay] {ShortId} gen {Generation} call {CallId} answered ({Bytes} bytes)",
                ShortId, session.Generation, callId, frame.Length);
        else
            _log.LogWarning("[relay] {ShortId} call {CallId} result dropped: socket gen {Generation} is gone",
                ShortId, callId, session.Generation);
    }

    /// <summary>
    /// Closes the socket for a sign-out, then ends its connection if it is still the current one.
    /// A close cancelled by a stop is logged.
    /// </summary>
    private async Task CloseForSignOutAsync(RelaySocketSession session)
    {
        try
        {
            await session.CloseAsync((int)WebSocketCloseStatus.NormalClosure, _lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _log.LogDebug("[relay] {ShortId} sign-out close cancelled by stop", ShortId);
        }

        lock (_connectionLock)
        {
            // A sign-out only ends the connection still current. A socket already replaced keeps
            // its own connection token.
            if (ReferenceEquals(_current, session))
                _connectionEnd?.Cancel();
        }
    }

    private void WatchNetwork()
    {
        try
        {
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChangedEvent;
            Volatile.Write(ref _watchingNetwork, 1);
        }
        catch (Exception ex)
        {
            _log.LogWarning("[relay] {ShortId} cannot watch network changes ({ExceptionType}); a lost path is noticed only when the socket ends",
                ShortId, ex.GetType().Name);
        }
    }

    private void UnwatchNetwork()
    {
        if (Interlocked.Exchange(ref _watchingNetwork, 0) == 1)
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChangedEvent;
    }

    private void OnNetworkAddressChangedEvent(object? sender, EventArgs e) => OnNetworkAddressChanged();

    /// <summary>
    /// The shared body of every path-change reaction: a network change and a resume. Ignored while
    /// stopping, and floored against the previous one acted on. Checks are cheapest first.
    /// </summary>
    private void OnNetworkSignal(string signal)
    {
        try
        {
            if (_stopping)
                return;

            RelaySocketSession? session;
            lock (_connectionLock)
                session = _current;

            // Nothing is connected: only a retry wait after a lost connection is cut short.
            if (session is null && !IsWaitingAfterNetworkLoss())
                return;

            lock (_wakeLock)
            {
                // For example, a resume followed 2 s later by an address change acts only once,
                // since the floor is 5 s. A signal that returned earlier without acting never
                // moves the floor.
                if (_lastNetworkSignal is { } last
                    && _time.GetElapsedTime(last) < NetworkSignalSpacing)
                {
                    _log.LogDebug("[relay] {ShortId} {Signal} ignored: the last one acted on was {SinceMs} ms ago",
                        ShortId, signal, (long)_time.GetElapsedTime(last).TotalMilliseconds);
                    return;
                }
                _lastNetworkSignal = _time.GetTimestamp();
            }

            if (session is null)
            {
                _log.LogInformation("[relay] {ShortId} {Signal} while waiting to retry; trying at once", ShortId, signal);
                Wake();
                return;
            }

            // The tail is taken now, so the abort waits only for calls queued up to this signal. A
            // call queued afterwards may find its socket already gone.
            var call = _callTail;
            if (call.IsCompleted)
                _log.LogInformation("[relay] {ShortId} gen {Generation} {Signal}; dropping the socket to reconnect",
                    ShortId, session.Generation, signal);
            else
                // The running call answers first; the socket is dropped after.
                _log.LogInformation("[relay] {ShortId} gen {Generation} {Signal} during a call; dropping the socket once its result is sent",
                    ShortId, session.Generation, signal);

            _ = Task.Run(async () => await AbortAfterAsync(call, session).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            _log.LogWarning("[relay] {ShortId} handling a {Signal} failed ({ExceptionType})", ShortId, signal, ex.GetType().Name);
        }
    }

    /// <summary>Whether the connector is waiting to retry after a lost or failed connection.</summary>
    private bool IsWaitingAfterNetworkLoss()
    {
        lock (_stateLock)
            return _state == RelayConnectorState.Retrying
                && (_reason == ConnectionLostReason || _reason == ConnectFailedReason || _reason == ConnectTimedOutReason);
    }

    /// <summary>
    /// Waits for the running call, then aborts the socket if it is still the current one; a socket
    /// already replaced or closed in the meantime is left alone.
    /// </summary>
    private async Task AbortAfterAsync(Task call, RelaySocketSession session)
    {
        await call.ConfigureAwait(false);

        try
        {
            lock (_connectionLock)
            {
                // The socket may have ended or been replaced while the call finished. Only the one
                // still current is aborted and marked as dropped for a signal.
                if (!ReferenceEquals(_current, session))
                {
                    _log.LogDebug("[relay] {ShortId} gen {Generation} already gone; nothing to drop", ShortId, session.Generation);
                    return;
                }

                _droppedForSignal = session.Generation;
                session.Abort();
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning("[relay] {ShortId} gen {Generation} abort failed ({ExceptionType})",
                ShortId, session.Generation, ex.GetType().Name);
        }
    }

    private async Task<string?> GetTokenAsync(CancellationToken lifetime)
    {
        // One refresh, and only one: after the bearer was refused.
        var forced = _forceRefresh;
        // The flag is cleared as soon as it is read, so a refresh is forced on exactly one fetch
        // even when that fetch fails.
        _forceRefresh = false;

        try
        {
            return await _tokens.GetTokenAsync(forced, lifetime).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogInformation("[relay] {ShortId} no bearer ({ExceptionType})", ShortId, ex.GetType().Name);
            return null;
        }
    }

    private void InvalidateToken()
    {
        try
        {
            _tokens.Invalidate();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[relay] {ShortId} invalidating the bearer failed", ShortId);
        }
    }

    /// <summary>
    /// The enablement signal, read per decision and never cached; a throwing probe counts as off.
    /// </summary>
    private bool ReadEnabled()
    {
        try
        {
            return _options.IsEnabled();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[relay] {ShortId} enablement probe threw; treated as off", ShortId);
            return false;
        }
    }

    /// <summary>
    /// Waits out a delay, a wake or a teardown. <paramref name="lifetime"/> is the connector's own
    /// teardown and is surfaced as the cancellation it is.
    /// </summary>
    private Task WaitAsync(TimeSpan delay, CancellationToken lifetime)
    {
        var stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        // The infinite delay takes the overload without the time provider, so such a wait ends
        // only on a wake or on teardown.
        var timer = delay == Timeout.InfiniteTimeSpan
            ? Task.Delay(Timeout.InfiniteTimeSpan, stop.Token)
            : Task.Delay(delay, _time, stop.Token);
        var wake = _wake.WaitAsync(stop.Token);

        return Finish();

        async Task Finish()
        {
            try
            {
                await Task.WhenAny(timer, wake).ConfigureAwait(false);
            }
            finally
            {
                // Cancels whichever of the timer and the semaphore wait lost. An abandoned
                // semaphore wait would otherwise swallow a later Release, and the next wait would
                // miss its wake.
                stop.Cancel();
                stop.Dispose();
            }
            // A wake or a timer that won the race still gives way to teardown here, so the
            // supervisor ends by cancellation, never by one more lap.
            lifetime.ThrowIfCancellationRequested();
        }
    }

    private void Wake()
    {
        lock (_wakeLock)
        {
            // The semaphore's maximum count is 1, and a Release at that count throws. The check
            // and the release share the wake lock so two wakes cannot both pass the check; further
            // wakes while one is pending simply merge into it.
            if (_wake.CurrentCount == 0)
                _wake.Release();
        }
    }

    private void SetState(RelayConnectorState state, string? reason)
    {
        lock (_stateLock)
        {
            // Repeats of the same state and reason are not logged or sent to the observer, so the
            // supervisor may set a state on every lap.
            if (_state == state && _reason == reason)
                return;

            _state = state;
            _reason = reason;
        }

        _log.LogInformation("[relay] {ShortId} state {State} ({Reason})", ShortId, state, reason ?? "no reason");
        try
        {
            _observer.StateChanged(state, reason);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[relay] {ShortId} observer failed on state {State}", ShortId, state);
        }
    }

    /// <summary>
    /// A completed call, to the log and to the observer. The log carries the outcome, how long it
    /// waited and how long it ran; never a parameter or a reply. The observer is called on the
    /// call's task and must not block.
    /// </summary>
    private void NotifyCallCompleted(RemoteToolCallReport report)
    {
        _log.LogInformation("[relay] {ShortId} {ToolName} answered: {Outcome} ({RefusalReason}), error {IsError}, busy wait {BusyWaitMs} ms, {DurationMs} ms",
            ShortId, report.ToolName, report.Outcome, report.RefusalReason,
            report.IsError, report.BusyWaitMs, report.DurationMs);
        try
        {
            _observer.CallCompleted(report);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[relay] {ShortId} observer failed on a call report", ShortId);
        }
    }

    /// <summary>
    /// The upgrade's HTTP status: 401 and 403 are an authorisation problem; 404, 407, 410, 429 and
    /// 503 mean the Relay is not usable now; anything else retries.
    /// </summary>
    internal static RelayConnectorState ClassifyHttpStatus(int status) => status switch
    {
        401 or 403 => RelayConnectorState.NotAuthorised,
        404 or 407 or 410 or 429 or 503 => RelayConnectorState.RelayOff,
        _ => RelayConnectorState.Retrying,
    };

    /// <summary>Before the session frame the Relay's own close codes apply.</summary>
    internal static RelayConnectorState ClassifyCloseBeforeSession(int? code) => code switch
    {
        4401 or 4403 => RelayConnectorState.NotAuthorised,
        4429 => RelayConnectorState.SessionCap,
        1013 or 4503 => RelayConnectorState.RelayOff,
        1008 or 1009 => RelayConnectorState.ProtocolFault,
        _ => RelayConnectorState.Retrying,
    };

    /// <summary>
    /// After the session frame the codes keep their meanings and add replacement; an unknown code
    /// retries.
    /// </summary>
    internal static RelayConnectorState ClassifyCloseAfterSession(int? code) => code switch
    {
        4409 => RelayConnectorState.Replaced,
        4401 or 4403 => RelayConnectorState.NotAuthorised,
        1013 or 4503 => RelayConnectorState.RelayOff,
        1008 or 1009 => RelayConnectorState.ProtocolFault,
        4429 => RelayConnectorState.SessionCap,
        _ => RelayConnectorState.Retrying,
    };

    /// <summary>
    /// A close without a code reads as "connection lost". That reason is one of those
    /// IsWaitingAfterNetworkLoss matches, so a network signal can cut its retry wait short.
    /// </summary>
    private static string CloseReason(int? code) => code is { } c ? $"closed with {c}" : ConnectionLostReason;

    private sealed record ConnectionOutcome(RelayConnectorState State, string? Reason, TimeSpan? SessionLifetime)
    {
        /// <summary>
        /// Maps to WaitingForSignIn so the supervisor loops without backoff. Used when the
        /// connector itself ended the socket for a sign-out or a stop.
        /// </summary>
        public static readonly ConnectionOutcome Abandoned = new(RelayConnectorState.WaitingForSignIn, "closed by the connector", null);

        public static ConnectionOutcome Retry(string reason) => new(RelayConnectorState.Retrying, reason, null);

        public bool DroppedForSignal { get; init; }
    }
}
