/*
 * Runs one relay WebSocket: a background read loop assembles fragmented messages up to the frame
 * cap, parses text messages into relay frames and publishes only decoded session, call, close and
 * oversize events onto a single-reader channel for the supervisor. Outbound sends and closes share
 * one semaphore, and the read loop takes it too when it answers the relay's close. The socket and
 * invoker belong to the session and are released together by Dispose, which also completes the
 * channel so later events are dropped.
 */
namespace Torsavan.Product.Core.Ai.Relay;

using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

/// <summary>
/// Owns one relay socket, its invoker, and its inbound pump. Text frames are parsed on the
/// reader; only decoded <see cref="RelayInbound"/> values leave it, over a channel the
/// supervisor consumes.
/// </summary>
internal sealed class RelaySocketSession : IDisposable
{
    /// <summary>
    /// Each receive fills at most 16 KiB, so a large message arrives as several chunks that the
    /// read loop appends into one buffer.
    /// </summary>
    private const int ReceiveChunkBytes = 16 * 1024;

    private readonly ClientWebSocket _socket;
    private readonly HttpMessageInvoker _invoker;
    private readonly ILogger _log;
    private readonly string _tag;
    /// <summary>
    /// Serialises every send, close and close answer, because ClientWebSocket allows only one
    /// outstanding send at a time; it also keeps the state check and the send together.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(initialCount: 1, maxCount: 1);
    /// <summary>
    /// The read loop is the only writer and the supervisor the only reader. Because the channel is
    /// unbounded, Publish never blocks the read loop, and TryWrite fails only once Dispose has
    /// completed the writer.
    /// </summary>
    private readonly Channel<RelayInbound> _inbound = Channel.CreateUnbounded<RelayInbound>(new()
    {
        SingleReader = true,
        SingleWriter = true,
    });

    /// <summary>
    /// 0 while live, 1 once Dispose has run; swapped atomically so disposal happens once.
    /// </summary>
    private int _disposed;

    public RelaySocketSession(
        ClientWebSocket socket, HttpMessageInvoker invoker, long generation, ILogger log, string tag)
    {
        _socket = socket;
        _invoker = invoker;
        Generation = generation;
        _log = log;
        _tag = tag;
    }

    /// <summary>
    /// Stamped on every log line so messages from successive sockets can be told apart.
    /// </summary>
    public long Generation { get; }

    public ChannelReader<RelayInbound> Inbound => _inbound.Reader;

    /// <summary>
    /// Begins pumping frames off the wire.
    /// </summary>
    public void StartReading() => _ = Task.Run(ReadLoopAsync);

    /// <summary>
    /// Returns false when the socket is not open or the send hits a transport failure.
    /// Cancellation, including while waiting for the lock, is not caught and propagates to the
    /// caller.
    /// </summary>
    public async Task<bool> SendAsync(byte[] frame, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait never releases a lock it does not
        // hold.
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_socket.State != WebSocketState.Open)
            {
                return false;
            }

            await _socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Text, endOfMessage: true, cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException)
        {
            _log.LogInformation(
                "[relay] {Tag} gen {Generation} send of {Bytes} bytes failed ({ExceptionType})",
                _tag,
                Generation,
                frame.Length,
                ex.GetType().Name);
            return false;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Initiates a normal close in answer to the relay's own close, under the close code the
    /// relay chose.
    /// </summary>
    public async Task CloseAsync(int code, CancellationToken cancellationToken)
    {
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
            {
                // Any integer is cast straight to the close status, so relay codes such as 4409
                // are echoed unchanged.
                await _socket.CloseAsync((WebSocketCloseStatus)code, statusDescription: string.Empty, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException)
        {
            _log.LogDebug(ex, "[relay] {Tag} gen {Generation} close could not be delivered; dropping the socket", _tag, Generation);
            // A close that cannot be delivered leaves the socket in an unknown state, so it is
            // torn down instead.
            _socket.Abort();
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public void Abort() => _socket.Abort();

    private async Task ReadLoopAsync()
    {
        // The rented chunk goes back to the pool in the finally block, on every exit path.
        byte[] chunk = ArrayPool<byte>.Shared.Rent(ReceiveChunkBytes);
        var message = new ArrayBufferWriter<byte>(ReceiveChunkBytes);
        try
        {
            while (true)
            {
                // No token is passed, so the loop ends only on a close frame, the size cap, or a
                // failure such as the socket being aborted or disposed.
                ValueWebSocketReceiveResult result = await _socket
                    .ReceiveAsync(chunk.AsMemory(), CancellationToken.None)
                    .ConfigureAwait(false);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Null when the relay sent a close frame without a status.
                    int? closeCode = _socket.CloseStatus is { } status ? (int)status : null;
                    _log.LogInformation(
                        "[relay] {Tag} gen {Generation} closed by the relay with {CloseCode}",
                        _tag,
                        Generation,
                        closeCode);
                    // The close is answered before Closed is published, so the handshake has
                    // finished by the time the supervisor reacts.
                    await AcknowledgeCloseAsync().ConfigureAwait(false);
                    Publish(RelayInbound.Closed(closeCode));
                    return;
                }

                // Bound the assembled frame before buffering the next fragment, so an
                // unbounded stream cannot grow the writer past the contract's cap. The cap
                // counts UTF-8 bytes as they arrive on the wire.
                if (message.WrittenCount + result.Count > RelayWire.MaxFrameBytes)
                {
                    // With the cap at 4,194,304 bytes, a buffer already holding 4,190,000 bytes
                    // plus a full 16,384-byte chunk makes 4,206,384 bytes, which aborts the socket
                    // before anything is appended.
                    _log.LogWarning(
                        "[relay] {Tag} gen {Generation} inbound message over the {CapBytes}-byte cap; aborting",
                        _tag,
                        Generation,
                        RelayWire.MaxFrameBytes);
                    _socket.Abort();
                    Publish(RelayInbound.Oversize);
                    return;
                }

                message.Write(chunk.AsSpan(0, result.Count));

                if (result.EndOfMessage)
                {
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // Only a complete text message is parsed. A binary message is logged by
                        // size and discarded.
                        Dispatch(message.WrittenSpan);
                    }
                    else
                    {
                        _log.LogWarning(
                            "[relay] {Tag} gen {Generation} ignored a binary message of {Bytes} bytes",
                            _tag,
                            Generation,
                            message.WrittenCount);
                    }

                    // Clears the count but keeps the grown capacity, so the next message starts
                    // empty without reallocating.
                    message.ResetWrittenCount();
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException or OperationCanceledException)
        {
            // A transport failure carries no close code, so the supervisor sees Closed(null).
            _log.LogInformation("[relay] {Tag} gen {Generation} socket lost ({ExceptionType})", _tag, Generation, ex.GetType().Name);
            Publish(RelayInbound.Closed(null));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[relay] {Tag} gen {Generation} reader failed", _tag, Generation);
            // An unexpected reader fault aborts the socket so it is not left open with nobody
            // reading it.
            _socket.Abort();
            Publish(RelayInbound.Closed(null));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(chunk);
        }
    }

    private void Dispatch(ReadOnlySpan<byte> utf8)
    {
        RelayServerFrame frame = RelayWire.ParseServerFrame(utf8);
        switch (frame.Kind)
        {
            case RelayServerFrameKind.Session:
                // ParseServerFrame returns Session only with a non-empty session id, and Call only
                // with a non-empty call id and an object request, so the null-forgiving reads here
                // hold.
                Publish(RelayInbound.Session(frame.SessionId!));
                break;
            case RelayServerFrameKind.Call:
                Publish(RelayInbound.Call(frame.CallId!, frame.Request!));
                break;
            default:
                _log.LogWarning(
                    "[relay] {Tag} gen {Generation} ignored a {FrameKind} frame of {Bytes} bytes",
                    _tag,
                    Generation,
                    frame.Kind,
                    utf8.Length);
                break;
        }
    }

    private async Task AcknowledgeCloseAsync()
    {
        // Only an unanswered CloseReceived needs an answer; after that, or after a client
        // initiated close, the handshake is already complete.
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // The relay's close goes unanswered only while the socket is in CloseReceived, so only
            // that state is answered.
            if (_socket.State == WebSocketState.CloseReceived)
            {
                await _socket
                    .CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException)
        {
            _log.LogDebug(
                "[relay] {Tag} gen {Generation} close answer not delivered ({ExceptionType})",
                _tag,
                Generation,
                ex.GetType().Name);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private void Publish(RelayInbound item)
    {
        // Writes that arrive after disposal, such as the read loop's last Closed, are logged and
        // dropped.
        if (!_inbound.Writer.TryWrite(item))
        {
            _log.LogDebug(
                "[relay] {Tag} gen {Generation} dropped a {InboundKind} after the session ended",
                _tag,
                Generation,
                item.Kind);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // The writer is completed first so the supervisor drains what was queued and then sees the
        // end. Disposing the socket after that faults any pending receive, and the read loop's
        // resulting publish is dropped.
        _inbound.Writer.TryComplete();
        _socket.Dispose();
        _invoker.Dispose();
    }
}
